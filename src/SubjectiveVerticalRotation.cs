/*
 * Runs a rod-orientation test in VR. A bar or image rod is shown at a start angle from
 * Variables.Instance.angles, the patient turns it with the controller triggers or input axes, and
 * each confirmation records the rod angle and the head roll before the next start angle is loaded.
 * Settings, mode flags and result lists live in the shared Variables.Instance singleton.
 * measureIndex and tiltIndex walk through the start angles, and in tilt mode through the head
 * angles too. Nothing runs until the initialization event places the rod and forces the first
 * NextSequence call; when the last series ends, results and parameters are sent and the
 * application quits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;
using System.Linq;
using System;

public class SubjectiveVerticalRotation : MonoBehaviour
{
    /// <summary>
    /// Root of the displayed rod. Each frame, Update parents it to the camera when asservissement
    /// is on, or to the scene root otherwise, and then zeroes its local pose.
    /// </summary>
    public Transform RodObjects;
    /// <summary>
    /// Its local Z rotation holds the rod angle. SetRodAngle, RotateRod and GetRodAngle all go
    /// through its negated Z euler angle.
    /// </summary>
    public RectTransform RodPivot;
    public RectTransform VVSDBackgroundPivot;
    public Transform RFTBackgroundPivot;
    public Transform RFT_Box, RFT_Room;
    public RectTransform verticalBar, horizontalBar, verticalImage, horizontalImage, arrowsPivot;
    public UnityEngine.UI.Image turnLeftArrow, turnRightArrow;

    public Camera mainCamera;

    public Sprite[] rodImages;

    public List<SubjectiveVerticalParameters> parameters = new List<SubjectiveVerticalParameters>();

    [Header("Settings")]
    public float speedFast = 10;
    public float speedLow = 1;
    /// <summary>
    /// Sign of the VVSD background spin and the choice of hint arrow. NextSequence sets it to +1
    /// for a positive start angle and to -1 otherwise.
    /// </summary>
    public float rotationDirection = 1;

    [HideInInspector]
    public int measureIndex = -1;
    [HideInInspector]
    public int tiltIndex = -1;
    [HideInInspector]
    public bool isTestEnded = false;
    private Coroutine C_ShowArrows;
    private float _vvsdRotationCoefficient = 1;
    /// <summary>
    /// Kept so that OnDestroy removes the same delegate that Start added.
    /// </summary>
    private UnityEngine.Events.UnityAction _onInitialization;

    /// <summary>
    /// Measures in confirmation order. The first NextSequence call clears it, and each later
    /// confirmed call appends to it.
    /// </summary>
    public Results resultsContainer = new Results();

    #region Unity Events

    //Vive trigger variables
    public SteamVR_Action_Boolean triggerAction;
    public SteamVR_Action_Boolean trackpadAction;
    public SteamVR_Behaviour_Pose leftController;
    public SteamVR_Behaviour_Pose rightController;
    public Transform prefabBall;
    /// <summary>
    /// The ball each hand holds or last threw. A new trackpad press destroys the previous one.
    /// </summary>
    private Transform _leftBall, _rightBall;
    /// <summary>
    /// Hides both arrows and puts tiltIndex at 0, so GetWantedHeadRotation reads the first head
    /// angle.
    /// </summary>
    private void Start()
    {
        turnLeftArrow.gameObject.SetActive(false);
        turnRightArrow.gameObject.SetActive(false);

        measureIndex = -1;
        tiltIndex = 0;

        //Script starts when the Patient Manager connects to the headset and sends all the values
        Solvira.PatientManager.Communication.OnInitialization.AddListener(_onInitialization = delegate
        {
            // Runs on each initialization event. NextSequence(true) skips the head check, and with
            // measureIndex still -1 it clears results and selects start angle 0.
            SetRodAngle(Variables.Instance.angles[0]);
            NextSequence(true);
        });
    }

    private void OnDestroy()
    {
        Solvira.PatientManager.Communication.OnInitialization.RemoveListener(_onInitialization);
    }

    private void Update()
    {
        // The head counts as placed when its roll is within half the tolerance of the wanted tilt.
        // For example, tolerance 4, wanted 20 and head 21.5 give 1.5 < 2. Outside tilt mode the
        // check always passes. All four rod visuals stay hidden while it fails.
        bool checkHeadAngle = (Mathf.Abs(GetHeadAngle() - GetWantedHeadRotation()) < Variables.Instance.headAngleTolerance / 2) || !Variables.Instance.modeInclinaison;
        verticalBar.gameObject.SetActive(Variables.Instance.currentMode == Variables.Modes.VERTICAL && Variables.Instance.currentType == Variables.Types.ROD && (checkHeadAngle));
        horizontalBar.gameObject.SetActive(Variables.Instance.currentMode == Variables.Modes.HORIZONTAL && Variables.Instance.currentType == Variables.Types.ROD && (checkHeadAngle));
        verticalImage.gameObject.SetActive(Variables.Instance.currentMode == Variables.Modes.VERTICAL && Variables.Instance.currentType == Variables.Types.IMAGE && (checkHeadAngle));
        horizontalImage.gameObject.SetActive(Variables.Instance.currentMode == Variables.Modes.HORIZONTAL && Variables.Instance.currentType == Variables.Types.IMAGE && (checkHeadAngle));

        // With asservissement the rod follows the head; otherwise it stays fixed in the world.
        // Zeroing the local pose after reparenting places it at the camera or at the world origin.
        RodObjects.SetParent(Variables.Instance.asservissement ? mainCamera.transform : null);

        RodObjects.localPosition = Vector3.zero;
        RodObjects.localEulerAngles = Vector3.zero;

        VVSDBackgroundPivot.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);

        // The VVSD background sits 1.5 units ahead and is pushed back by VVSDRodDistance only in
        // the VVSD exercise.
        VVSDBackgroundPivot.localPosition = Vector3.forward * (1.5f + ((Variables.Instance.currentExercice == Variables.Exercices.VVSD) ? Variables.Instance.VVSDRodDistance : 0));
        // Adds coefficient × rotationSpeed × rotationDirection degrees per second. For example,
        // speed 20 with both signs positive turns it 20 degrees each second.
        VVSDBackgroundPivot.transform.localEulerAngles = new Vector3(0f, 0f, VVSDBackgroundPivot.transform.localEulerAngles.z + _vvsdRotationCoefficient * Variables.Instance.rotationSpeed * rotationDirection * Time.deltaTime);
        RFTBackgroundPivot.transform.localEulerAngles = new Vector3(0f, 0f, Variables.Instance.RFTAngle);

        RFT_Box.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.RFT &&
            Variables.Instance.currentRFTType == Variables.RFTTypes.BOX);
        RFT_Room.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.RFT &&
            Variables.Instance.currentRFTType == Variables.RFTTypes.ROOM);

        // In the box frame the rod is halved along its own length axis only, so a vertical rod
        // shrinks in Y and a horizontal rod, whose bar lies turned a quarter under the pivot, in X.
        RodPivot.localScale = new Vector3(Variables.Instance.currentType == Variables.Types.ROD && Variables.Instance.currentRFTType == Variables.RFTTypes.BOX && Variables.Instance.currentMode == Variables.Modes.HORIZONTAL ? 0.5f : 1,
            Variables.Instance.currentType == Variables.Types.ROD && Variables.Instance.currentRFTType == Variables.RFTTypes.BOX && Variables.Instance.currentMode == Variables.Modes.VERTICAL ? 0.5f : 1, 1);
        // Runs every frame because the exercise, the VVSD distance and the parameters may change
        // during the test.
        SetSpecialRodScale();
        InputsListener();
        // Once EndOfExercise sets isTestEnded, the rod stays hidden.
        RodObjects.gameObject.SetActive(!isTestEnded);
    }

    /// <summary>
    /// Fills the variables for next frame
    /// </summary>
    private void InputsListener()
    {
        //Ball management     
        if (trackpadAction.GetStateDown(SteamVR_Input_Sources.LeftHand))
        {
            // Each press replaces this hand's ball. The new one is a kinematic child of the
            // controller, so it rides along until release.
            if (_leftBall != null)
            {
                Destroy(_leftBall.gameObject);
            }
            _leftBall = Instantiate(prefabBall, leftController.transform);
            _leftBall.localPosition = Vector3.zero;
            _leftBall.localRotation = Quaternion.identity;
            _leftBall.GetComponent<Rigidbody>().isKinematic = true;
        }
        if (trackpadAction.GetStateDown(SteamVR_Input_Sources.RightHand))
        {
            if (_rightBall != null) 
            {
                Destroy(_rightBall.gameObject);
            }
            _rightBall = Instantiate(prefabBall, rightController.transform);
            _rightBall.localPosition = Vector3.zero;
            _rightBall.localRotation = Quaternion.identity;
            _rightBall.GetComponent<Rigidbody>().isKinematic = true;
        }

        // On release the ball is detached, handed to physics and launched along its own forward
        // axis at 3 units per second.
        if (trackpadAction.GetStateUp(SteamVR_Input_Sources.LeftHand) && _leftBall != null)
        {
            _leftBall.SetParent(null);
            _leftBall.GetComponent<Rigidbody>().isKinematic = false;
            _leftBall.GetComponent<Rigidbody>().velocity = _leftBall.forward * 3;
        }
        if (trackpadAction.GetStateUp(SteamVR_Input_Sources.RightHand) && _rightBall != null)
        {
            _rightBall.SetParent(null);
            _rightBall.GetComponent<Rigidbody>().isKinematic = false;
            _rightBall.GetComponent<Rigidbody>().velocity = _rightBall.forward * 3;
        }

        bool leftTrigger = triggerAction.GetState(SteamVR_Input_Sources.LeftHand);
        bool rightTrigger = triggerAction.GetState(SteamVR_Input_Sources.RightHand);

        // The left trigger turns one way and the right the other; holding both cancels to 0.
        float triggerFloat = (leftTrigger ? -1 : 0) + (rightTrigger ? 1 : 0);

        // The clamp stops keyboard axis plus trigger from exceeding full speed. With speedFast 10
        // and speedLow 1, a held right trigger alone turns 10 degrees per second.
        float fastDeltaAngle = Mathf.Clamp(Input.GetAxis("MoveFast") + triggerFloat, -1, 1);
        float slowDeltaAngle = Mathf.Clamp(Input.GetAxis("MoveSlow"), -1, 1);
        float finalDelta = speedFast * fastDeltaAngle + speedLow * slowDeltaAngle;

        // Mirrors the RFT frame tilt and reverses the VVSD spin together.
        if (Input.GetKeyDown(KeyCode.I) || Input.GetKeyDown(KeyCode.Alpha3))
        {
            Variables.Instance.RFTAngle *= -1;
            _vvsdRotationCoefficient *= -1;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Debug.Log("Escape button pressed");
            CloseApplication();
        }

        // Confirms the current measure. NextSequence ignores it while the head is out of
        // tolerance.
        if(Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Alpha2))
        {
            NextSequence();
        }

        RotateRod(finalDelta);
    }
    #endregion
    /// <summary>
    /// Rounds to a count of decimals. For example, 12.3456 with 2 gives round(1234.56) / 100 =
    /// 12.35.
    /// </summary>
    private float RoundedAngle(float angle, int decimals = 2)
    {
        var m = Mathf.Pow(10, decimals);
        return Mathf.Round(angle * m) / m;
    }
    /// <summary>
    /// Records the current measure and advances the indices. forced skips the head check and is
    /// passed only by the initialization handler.
    /// </summary>
    private void NextSequence(bool forced = false)
    {
        //If the head is correctly positionned 
        if(((Mathf.Abs(GetHeadAngle() - GetWantedHeadRotation()) < Variables.Instance.headAngleTolerance / 2) || !Variables.Instance.modeInclinaison)
            || forced)
        {
            if(measureIndex >= 0)
            {
                float currentAngle = GetRodAngle();
                // A rod looks the same when turned by 180 degrees, so the angle is folded into
                // [-90, 90]. For example, 120 becomes -60 and -100 becomes 80.
                if (currentAngle > 90) currentAngle -= 180;
                if (currentAngle < -90) currentAngle += 180;

                Debug.Log("index angle : " + measureIndex + " , index head : " + tiltIndex);

                // Tilt mode stores the wanted head tilt with the result and writes into the
                // per-tilt table at [tiltIndex][measureIndex]. Otherwise a rod and head pair is
                // appended. Both branches send results right away.
                if (Variables.Instance.modeInclinaison)
                {

                    resultsContainer.AddResultTiltMode(GetWantedHeadRotation(), measureIndex, RoundedAngle(currentAngle), RoundedAngle(GetHeadAngle()));
                    Variables.Instance.titledAngleResult[tiltIndex][measureIndex] = RoundedAngle(currentAngle);
                    Variables.Instance.SendResultsToGP();
                }
                else
                {
                    resultsContainer.AddResult(measureIndex, RoundedAngle(currentAngle), RoundedAngle(GetHeadAngle()));
                    Variables.Instance.angleResult.Add(new[] { RoundedAngle(currentAngle), RoundedAngle(GetHeadAngle()) });
                    Debug.Log($"{currentAngle},{GetHeadAngle()} added to AngleResult {Variables.Instance.angleResult}"); 

                    Variables.Instance.SendResultsToGP();
                }
            }
            else
            {
                resultsContainer.results.Clear();
            }

            // With 3 start angles, confirming measure 2 makes measureIndex 3. That rolls over to
            // tiltIndex + 1 and measureIndex 0.
            measureIndex++;
            
            // On vérifie si on est arrivé au bout de la série : 
            if (measureIndex >= Variables.Instance.angles.Count)
            {
                tiltIndex++;
                measureIndex = 0 ;
            }

            // on change l'affichage en fonction des changements
            if((Variables.Instance.modeInclinaison == false && tiltIndex > 0) || 
                (Variables.Instance.modeInclinaison == true &&  tiltIndex >= Variables.Instance.headAngles.Count))
            {
                EndOfExercise();
            }

            if (measureIndex < Variables.Instance.angles.Count)
            {
                // The returned sign picks both the hint arrow and the VVSD spin direction.
                rotationDirection = SetRodAngle(Variables.Instance.angles[measureIndex]);
            }

            if (Variables.Instance.showArrows && measureIndex < Variables.Instance.angles.Count)
            {
                // A running fade is stopped first, so only one coroutine moves arrowsPivot.
                if (C_ShowArrows != null) StopCoroutine(C_ShowArrows);
                C_ShowArrows = StartCoroutine(ShowArrows(Variables.Instance.angles[measureIndex]));
            }
        }
    }

    /// <summary>
    /// Shows a turning hint for about two seconds. The arrow stays opaque while more than one
    /// second remains, then fades linearly to transparent.
    /// </summary>
    private IEnumerator ShowArrows (float angle = 0)
    {
        // Reparenting to RodObjects keeps the arrows at the start orientation while RodPivot
        // turns. Horizontal mode adds 90 degrees.
        arrowsPivot.transform.SetParent(RodObjects);
        arrowsPivot.localEulerAngles = Vector3.forward * (-angle + ((Variables.Instance.currentMode == Variables.Modes.VERTICAL) ? 0 : 90));

        (rotationDirection < 0 ? turnLeftArrow : turnRightArrow).gameObject.SetActive(false);
        // A positive direction shows the left arrow and a negative one the right; the other arrow
        // is hidden just above.
        var arrow = (rotationDirection > 0 ? turnLeftArrow : turnRightArrow);
        arrow.gameObject.SetActive(true);
        var arrowColor = new Color(212f / 255f, 125f / 255f, 9f / 255f);
        for (var time = 2f; time > 0; time -= Time.deltaTime)
        {
            // Color multiplication works per channel, so only the alpha fades.
            arrow.color = arrowColor * new Color(1, 1, 1, Mathf.Clamp01(time));
            yield return new WaitForEndOfFrame();
        }
        arrow.color = arrowColor;
        arrow.gameObject.SetActive(false);
        // Puts arrowsPivot back under RodPivot with zero offset, ready for the next call.
        arrowsPivot.transform.SetParent(RodPivot.transform);
        arrowsPivot.transform.localPosition = Vector3.zero;
        arrowsPivot.transform.localEulerAngles = Vector3.zero;

        C_ShowArrows = null;
    }

    public void CloseApplication()
    {
        Debug.Log("Application closing");
        // Results and parameters are sent before the quit request.
        RefreshGPValues();
        Application.Quit();
    }

    private void EndOfExercise()
    {
        Debug.Log(" index = " + tiltIndex + " head angle count " + Variables.Instance.headAngles.Count);
        Debug.Log("End of exercice called !");
        // Update uses this flag to keep the rod hidden if the process does not end at once, as in
        // the Unity editor where Application.Quit is ignored.
        isTestEnded = true;
        RefreshGPValues();
        Application.Quit();
    }

    private void RefreshGPValues()
    {
        Variables.Instance.SendResultsToGP();
        Variables.Instance.SendParamsToGP();
    }
    #region Rod
    /// <summary>
    /// The RFT room variant always takes the last parameters entry, whatever its exercice.
    /// Otherwise the first entry matching the current exercise is returned, or null if none
    /// matches.
    /// </summary>
    private SubjectiveVerticalParameters GetParameters()
    {
        if (Variables.Instance.currentExercice == Variables.Exercices.RFT && Variables.Instance.currentRFTType == Variables.RFTTypes.ROOM)
        {
            return parameters[parameters.Count - 1];
        }
        return parameters.Find(x => x.exercice == Variables.Instance.currentExercice);
    }

    private void SetSpecialRodScale()
    {
        RodPivot.localPosition = new Vector3(0, 0, GetParameters().rodDistance);
        if(Variables.Instance.currentExercice == Variables.Exercices.VVSD)
        {
            // This equals 1.5·L / (1.5 + D), so the length is L at distance 0 and shrinks as the
            // background moves back. For example, L 1 and D 1.5 give 3 / 6 = 0.5.
            var lengthMult = 2f * (1.5f * GetParameters().rodLengths) / (3f + 2f * (Variables.Instance.VVSDRodDistance));
            verticalBar.localScale = new Vector3(1, lengthMult, 1);
            horizontalBar.localScale = new Vector3(1, lengthMult, 1);
        }
        else
        {
            verticalBar.localScale = new Vector3(1, GetParameters().rodLengths, 1);
            horizontalBar.localScale = new Vector3(1, GetParameters().rodLengths, 1);
        }
    }

    /// <summary>
    /// The pivot turns by -angle around Z, so GetRodAngle reads the angle back. Returns +1 for a
    /// positive angle and -1 for zero or a negative one.
    /// </summary>
    private int SetRodAngle(float angle)
    {
        RodPivot.localEulerAngles = -Vector3.forward * angle;
        if(angle > 0)
        {
            return 1;
        }
        return -1;
    }
    //rotates the rod
    private void RotateRod(float deltaAngle)
    {
        // Adds deltaAngle degrees per second. The new Z is minus (current angle + delta·dt), so
        // GetRodAngle grows by delta·dt; for example, 10 at 0.02 s adds 0.2 degrees.
        RodPivot.localEulerAngles = new Vector3 (0, 0, -GetRodAngle() - deltaAngle * Time.deltaTime);
    }

    public float GetRodAngle() 
    {
        return EulerToAngle(-RodPivot.localEulerAngles.z);
    }
    #endregion

    /// <summary>
    /// Wraps any angle into (-180, 180]. For example, 270 gives -90 and -180 gives 180.
    /// </summary>
    private float EulerToAngle(float euler)
    {
        for (; euler <= -180; euler += 360) ;
        for (; euler > 180; euler -= 360) ;
        return euler;
    }

    //Returns a float for the exact angle of the head (-180 to 180)
    public float GetHeadAngle()
    {
        // Head roll is the camera's negated local Z, the same sign convention as the rod angle.
        return EulerToAngle(-mainCamera.transform.localEulerAngles.z);
    }

    /// <summary>
    /// Returns the full tolerance width, which callers halve. Outside tilt mode it is fixed at 2,
    /// that is ±1 degree.
    /// </summary>
    public float GetTolerance()
    {
        if(Variables.Instance.modeInclinaison)
        {
            return Variables.Instance.headAngleTolerance;
        }
        return 2;
    }

    /// <summary>
    /// Returns the head angle of the current tilt (if there's one)
    /// </summary>
    public float GetWantedHeadRotation()
    {
        // Returns 0 before communication is established, after the last tilt, or outside tilt
        // mode. Otherwise it returns the head angle of the current series.
        if(Solvira.PatientManager.Communication.CommunicationEtablished && tiltIndex < Variables.Instance.headAngles.Count)
        {
            if(!Variables.Instance.modeInclinaison)
            {
                return 0;
            }
            return Variables.Instance.headAngles[tiltIndex];
        }
        return 0;
    }

    [System.Serializable]
    public class SubjectiveVerticalParameters
    {
        /// <summary>
        /// GetParameters matches this against the current exercise.
        /// </summary>
        public Variables.Exercices exercice;
        public float rodLengths;
        /// <summary>
        /// Z offset that SetSpecialRodScale gives RodPivot each frame.
        /// </summary>
        public float rodDistance = 1.49f;
        public Color backgroundColor;
    }

    [System.Serializable]
    public class Results
    {
        [System.Serializable]
        public class Result
        {
            public float headTilt;
            public int sequenceIndex;
            public float rodAngle;
            public float headAngle;
            public Result(float headTilt ,int sequenceIndex, float rodAngle, float headAngle)
            {
                this.headTilt = headTilt;
                this.sequenceIndex = sequenceIndex;
                this.rodAngle = rodAngle;
                this.headAngle = headAngle;
            }
        }
        /// <summary>
        /// Kept in confirmation order, which GetRodAngles and GetHeadAngles preserve.
        /// </summary>
        public List<Result> results = new List<Result>();

        public void AddResultTiltMode(float headTilt, int sequenceIndex, float rodAngle, float headAngle)
        {
            Debug.Log("Add new result : " + headTilt + " " + sequenceIndex + " " + rodAngle + " " + headAngle);
            results.Add(new Result(headTilt, sequenceIndex, rodAngle, headAngle));
        }

        public void AddResult(int sequenceIndex, float rodAngle, float headAngle)
        {
            Debug.Log("Add new result : " + sequenceIndex + " " + rodAngle + " " + headAngle);
            // Outside tilt mode, headTilt is stored as 0.
            results.Add(new Result(0, sequenceIndex, rodAngle, headAngle));
        }

        public List<float> GetRodAngles()
        {
            return results.Select(x => x.rodAngle).ToList();
        }

        public List<float> GetHeadAngles()
        {
            return results.Select(x => x.headAngle).ToList();
        }
    }
}
