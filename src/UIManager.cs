/*
 * Drives the operator screen. It shows the measure and tilt counters, the live head and rod
 * angles, the mode and a tilt warning, read from SubjectiveVerticalRotation and
 * Variables.Instance. Sliders and the asservissement switch are loaded from Variables at Start, on
 * each initialization event and again one frame later. After that, Update copies the slider values
 * back into Variables every frame, so the sliders then set those values. A single static instance
 * is kept, and the quit button routes through CloseApplication.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using System;
using System.Collections;
using AForge;
public class UIManager : MonoBehaviour
{
	private static UIManager _instance;

	public static UIManager Instance { get { return _instance; } }

	public SubjectiveVerticalRotation subjectiveVerticalRotation;
	public Text Text_Measure, Text_Inclinaison, Text_HeadAngle, Text_RodAngle, Text_Mode;
	public Image Image_Vertical, Image_Horizontal;
	public SliderBlock Slider_backgroundSize, Slider_scrollSpeed, Slider_tolerence;
	public GameObject panel_inclinaison;
	public GameObject panel_TiltError, panel_TiltError_head, text_TiltError_Left, text_TiltError_Right, Image_TiltError_Left, Image_TiltError_Right;
	public SwitchBlock Switch_Asservissement;

	public GameObject finalResultPanel;
	private UnityEngine.Events.UnityAction _onInitialization;
    /// <summary>
    /// The first instance registers itself; any later one destroys its own GameObject.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void Start()
    {
        Slider_backgroundSize.SetValue(Variables.Instance.VVSDRodDistance);
        Slider_scrollSpeed.SetValue(Variables.Instance.rotationSpeed);
        Slider_tolerence.SetValue(Variables.Instance.headAngleTolerance);
        Switch_Asservissement.isOn = Variables.Instance.asservissement;
        // Fills the texts at once instead of waiting for the first frame.
        Update();


        // Received values must go into the controls here; otherwise the next Update would copy the
        // old slider positions back over them.
        Solvira.PatientManager.Communication.OnInitialization.AddListener(_onInitialization = delegate
        {
            Slider_backgroundSize.SetValue(Variables.Instance.VVSDRodDistance);
            Slider_scrollSpeed.SetValue(Variables.Instance.rotationSpeed);
            Slider_tolerence.SetValue(Variables.Instance.headAngleTolerance);
            Switch_Asservissement.isOn = Variables.Instance.asservissement;

            StartCoroutine(LoadUIComponents());
		});
	}

    private void OnDestroy()
    {
        Solvira.PatientManager.Communication.OnInitialization.RemoveListener(_onInitialization);
    }

    private IEnumerator LoadUIComponents()
    {
        yield return new WaitForEndOfFrame();
        Debug.Log("Variables.Instance.rotationSpeed = " + Variables.Instance.rotationSpeed);
        Slider_backgroundSize.SetValue(Variables.Instance.VVSDRodDistance);
        Slider_scrollSpeed.SetValue(Variables.Instance.rotationSpeed);
        Slider_tolerence.SetValue(Variables.Instance.headAngleTolerance);
        Switch_Asservissement.isOn = Variables.Instance.asservissement;
    }

	private void Update()
	{
		bool overridePatientVision = false;
		// Nothing is refreshed until communication is established.
		if (Solvira.PatientManager.Communication.CommunicationEtablished || overridePatientVision)
        {
            Slider_backgroundSize.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
            Slider_scrollSpeed.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
            // Shown 1-based. For example, measureIndex 0 with 5 start angles reads 1/5.
            Text_Measure.text = (subjectiveVerticalRotation.measureIndex + 1).ToString("F0") + "/" + Variables.Instance.angles.Count.ToString("F0");
            if (subjectiveVerticalRotation.tiltIndex < Variables.Instance.headAngles.Count)
            {
                // For example, tiltIndex 1 with three head angles, the second being 15, reads 2/3
                // : 15. Past the last one it reads Terminé.
                Text_Inclinaison.text = (subjectiveVerticalRotation.tiltIndex + 1).ToString("F0") + "/" + Variables.Instance.headAngles.Count.ToString("F0")  + " : " + Variables.Instance.headAngles[subjectiveVerticalRotation.tiltIndex].ToString();
            }
            else
            {
                Text_Inclinaison.text = "Terminé";
            }
            // Green when the head is within half the tolerance of the wanted tilt and red
            // otherwise. Outside tilt mode that is ±1 degree around 0.
            Text_HeadAngle.text = ColoredAngleToString(subjectiveVerticalRotation.GetHeadAngle(), subjectiveVerticalRotation.GetWantedHeadRotation(), subjectiveVerticalRotation.GetTolerance() / 2, "F1");
            Text_RodAngle.text = AngleToString(subjectiveVerticalRotation.GetRodAngle(), "F1");

            Text_Mode.text = LocalizationManager.GetTranslation(Variables.Instance.currentMode.ToString());

            panel_inclinaison.SetActive(Variables.Instance.modeInclinaison);

#region Sliders

            // Slider values are written back every frame. Distance and speed are rounded to whole
            // numbers, so 2.6 becomes 3, while the tolerance keeps its fraction.
            Variables.Instance.VVSDRodDistance = Mathf.RoundToInt(Slider_backgroundSize.GetValue());
            Variables.Instance.rotationSpeed = Mathf.RoundToInt(Slider_scrollSpeed.GetValue());
            Variables.Instance.headAngleTolerance = Slider_tolerence.GetValue();
#endregion

            //panel message Pas Dacord
            if (Variables.Instance.modeInclinaison && Mathf.Abs(subjectiveVerticalRotation.GetHeadAngle() - subjectiveVerticalRotation.GetWantedHeadRotation()) > Variables.Instance.headAngleTolerance / 2)
            {
                panel_TiltError.SetActive(true);
                panel_TiltError_head.SetActive(true);
                // toLeft holds when the head roll is above the wanted tilt; the left text and
                // image then show instead of the right ones.
                bool toLeft = subjectiveVerticalRotation.GetHeadAngle() > subjectiveVerticalRotation.GetWantedHeadRotation();
                text_TiltError_Left.SetActive(toLeft);
                text_TiltError_Right.SetActive(!toLeft);
                Image_TiltError_Left.SetActive(toLeft);
                Image_TiltError_Right.SetActive(!toLeft);
            }
            else
            {                
                panel_TiltError.SetActive(false);
                panel_TiltError_head.SetActive(false);
            }


            // Both rod images share the sprite chosen by imageIndex.
            Image_Vertical.sprite = Image_Horizontal.sprite = subjectiveVerticalRotation.rodImages[Variables.Instance.imageIndex];
        }

        
    }

    #region Parsing
    /// <summary>
    /// C# % keeps the sign of its left operand, so inputs in [0, 360) map to [-180, 180). For
    /// example, 350 becomes -10 and 180 becomes -180.
    /// </summary>
    private float ParseAngle(float angle)
    {
        angle %= 360;
        if (angle < 180) return angle;
        return angle - 360;
    }

    private string AngleToString(float angle, string format = "F1")
    {
        return ParseAngle(angle).ToString(format);
    }

    /// <summary>
    /// Red when more than acceptableDelta from 0 and green otherwise, using Unity rich-text color
    /// tags.
    /// </summary>
    private string ColoredAngleToString(float angle, float acceptableDelta = 2, string format = "F1")
    {
        if (Mathf.Abs(ParseAngle(angle)) > acceptableDelta)
        {
            return "<color=#ff0000>" + AngleToString(angle, format) + "</color>";
        }
        return "<color=#00ff00>" + AngleToString(angle, format) + "</color>";
    }

    /// <summary>
    /// Same as the overload above, but measured from baseValue. For example, angle 18, base 20 and
    /// delta 1 give red.
    /// </summary>
    private string ColoredAngleToString(float angle, float baseValue, float acceptableDelta = 2, string format = "F1")
    {
        if (Mathf.Abs(ParseAngle(angle) - baseValue) > acceptableDelta)
        {
            return "<color=#ff0000>" + AngleToString(angle, format) + "</color>";
        }
        return "<color=#00ff00>" + AngleToString(angle, format) + "</color>";
    }
    #endregion
    /// <summary>
    /// Changer l'asservissement de la verge
    /// </summary>
    /// <param name="value">true: headLock</param>
    public void ChangeAsservissement(bool value)
    {
        Variables.Instance.asservissement = value;
    }

    /// <summary>
    /// Goes through CloseApplication, so results and parameters are sent before quitting.
    /// </summary>
    public void QuitButtonPressed()
	{
        Debug.Log("Quit button pressed");
        subjectiveVerticalRotation.CloseApplication();
    }
}
