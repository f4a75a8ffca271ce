using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solvira.PatientManager;
using UnityEngine;
using Valve.VR;
using Xunit;

// The scene, the player loop and the Patient Manager's link are static: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests : IDisposable
{
    const string Values = @"{""currentExercice"":""VVSD"",""currentMode"":""VERTICAL"",""currentType"":""ROD"",""currentRFTType"":""BOX"",
        ""angles"":[20,-15,10],""headAngles"":[20,-20],""modeInclinaison"":false,""headAngleTolerance"":10,""asservissement"":false,
        ""VVSDRodDistance"":1,""rotationSpeed"":30,""RFTAngle"":-15,""showArrows"":true,""imageIndex"":1}";

    UIManager ui;
    SubjectiveVerticalRotation rod;
    int port;
    readonly Action onQuit;
    int quits;
    TcpClient patientManager;
    StreamReader fromHeadset;

    public ProgramTests()
    {
        onQuit = () => quits++;
        Application.quitting += onQuit;
        Build();
    }

    /// <summary>Builds the scene as the start does, on a free port, and runs its first frame.</summary>
    void Build()
    {
        Communication.CommunicationEtablished = false;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        ui = Program.BuildScene(port);
        rod = ui.subjectiveVerticalRotation;
        PlayerLoop.Frame(0);
    }

    public void Dispose()
    {
        Application.quitting -= onQuit;
        PlayerLoop.DestroyScene();
        patientManager?.Dispose();
    }

    /// <summary>Plays the Patient Manager: connects and sends the values, with the given changes.</summary>
    void Connect(string changes = "{}")
    {
        var values = JObject.Parse(Values);
        values.Merge(JObject.Parse(changes), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        patientManager = new TcpClient("localhost", port) { ReceiveTimeout = 5000 };
        fromHeadset = new StreamReader(patientManager.GetStream());
        var line = Encoding.UTF8.GetBytes(values.ToString(Formatting.None) + "\n");
        patientManager.GetStream().Write(line, 0, line.Length);
        for (var wait = DateTime.Now.AddSeconds(5); !Communication.CommunicationEtablished && DateTime.Now < wait;) PlayerLoop.Frame(0);
        PlayerLoop.Frame(0);
    }

    JObject Received() { return JObject.Parse(fromHeadset.ReadLine()); }

    void Frames(int count) { for (var i = 0; i < count; i++) PlayerLoop.Frame(0.1f); }

    void Press(KeyCode key) { Input.Press(key); Frames(1); }

    void Head(float angle) { rod.mainCamera.transform.localEulerAngles = new Vector3(0, 0, -angle); }

    [Fact]
    public void ThePatientManagersValuesStartTheTest()
    {
        Connect(@"{""asservissement"":true}");
        Assert.Equal(20, rod.GetRodAngle(), 3);
        Assert.Equal("1/3", ui.Text_Measure.text);
        Assert.Equal(1, ui.Slider_backgroundSize.GetValue());
        Assert.Equal(30, ui.Slider_scrollSpeed.GetValue());
        Assert.Equal(10, ui.Slider_tolerence.GetValue());
        Assert.True(ui.Switch_Asservissement.isOn);

        // A scene built again after this one is destroyed starts alone, with no result from the destroyed one.
        Press(KeyCode.Space);
        Received();
        PlayerLoop.DestroyScene();
        patientManager.Dispose();
        Build();
        Connect();
        Assert.Equal(20, rod.GetRodAngle(), 3);
        Assert.Equal("1/3", ui.Text_Measure.text);
        Assert.Empty(Variables.Instance.angleResult);
    }

    [Fact]
    public void TriggersAndAxesTurnTheRodAtTheirSpeeds()
    {
        Connect();
        rod.triggerAction.SetState(SteamVR_Input_Sources.RightHand, true);
        Frames(10);
        Assert.Equal(30, rod.GetRodAngle(), 3);
        // Trigger and axis together stay at the fast speed.
        Input.SetAxis("MoveFast", 1);
        Frames(10);
        Assert.Equal(40, rod.GetRodAngle(), 3);
        Input.SetAxis("MoveFast", 0);
        rod.triggerAction.SetState(SteamVR_Input_Sources.LeftHand, true);
        Frames(10);
        Assert.Equal(40, rod.GetRodAngle(), 3);
        rod.triggerAction.SetState(SteamVR_Input_Sources.RightHand, false);
        Frames(10);
        Assert.Equal(30, rod.GetRodAngle(), 3);
        rod.triggerAction.SetState(SteamVR_Input_Sources.LeftHand, false);
        Input.SetAxis("MoveSlow", -1);
        Frames(10);
        Assert.Equal(29, rod.GetRodAngle(), 3);
    }

    [Fact]
    public void AMeasureIsFoldedRoundedRecordedAndSentThenTheRodGoesOn()
    {
        Connect(@"{""angles"":[100,-15]}");
        Assert.True(rod.turnLeftArrow.gameObject.activeSelf);
        Input.SetAxis("MoveSlow", 1);
        PlayerLoop.Frame(0.1234f);
        Input.SetAxis("MoveSlow", 0);
        Press(KeyCode.Space);
        Assert.Equal(-79.88f, rod.resultsContainer.GetRodAngles().Single());
        Assert.Equal(-79.88f, Variables.Instance.angleResult.Single()[0]);
        Assert.Equal(-79.88f, (float)Received()["angleResult"][0][0]);
        Assert.Equal(-15, rod.GetRodAngle(), 3);
        Assert.Equal("2/2", ui.Text_Measure.text);
        Assert.True(rod.turnRightArrow.gameObject.activeSelf);
        Assert.False(rod.turnLeftArrow.gameObject.activeSelf);
    }

    [Fact]
    public void TiltModeTakesAMeasureOnlyWithTheHeadAtTheWantedTilt()
    {
        Connect(@"{""modeInclinaison"":true}");
        Press(KeyCode.Space);
        Assert.Equal(0, rod.measureIndex);
        Assert.Empty(rod.resultsContainer.results);
        Assert.False(rod.verticalBar.gameObject.activeSelf);
        Assert.True(ui.panel_TiltError.activeSelf);
        Assert.True(ui.text_TiltError_Right.activeSelf);
        Head(26);
        Frames(1);
        Assert.True(ui.text_TiltError_Left.activeSelf);
        Assert.False(ui.text_TiltError_Right.activeSelf);
        Head(18);
        Press(KeyCode.Space);
        Assert.False(ui.panel_TiltError.activeSelf);
        Assert.True(rod.verticalBar.gameObject.activeSelf);
        Assert.Equal(20, Variables.Instance.titledAngleResult[0][0]);
        Assert.Equal(20, (float)Received()["titledAngleResult"][0][0]);
        Assert.Equal(1, rod.measureIndex);
    }

    [Theory]
    [InlineData(false, 3)]
    [InlineData(true, 6)]
    public void TheExerciseEndsAfterTheLastStartAngleOrTilt(bool tiltMode, int measures)
    {
        Connect(@"{""headAngles"":[0,0],""modeInclinaison"":" + (tiltMode ? "true" : "false") + "}");
        for (var i = 0; i < measures; i++)
        {
            Assert.Equal(0, quits);
            Press(KeyCode.Space);
            Assert.NotNull(Received()["angleResult"]);
        }
        Assert.Equal(1, quits);
        Assert.NotNull(Received()["angleResult"]);
        Assert.Equal("VVSD", (string)Received()["currentExercice"]);
        Assert.False(rod.RodObjects.gameObject.activeSelf);
    }

    [Fact]
    public void TheViewShowsTheExercisesBackgroundFrameAndRod()
    {
        Connect();
        Frames(10);
        Assert.True(rod.VVSDBackgroundPivot.gameObject.activeSelf);
        Assert.Equal(30, rod.VVSDBackgroundPivot.localEulerAngles.z, 3);
        Assert.Equal(2.5f, rod.VVSDBackgroundPivot.localPosition.z, 5);
        Assert.Equal(0.6f, rod.verticalBar.localScale.y, 5);
        Assert.Equal(1.49f, rod.RodPivot.localPosition.z);
        Assert.False(rod.RFT_Box.gameObject.activeSelf || rod.RFT_Room.gameObject.activeSelf);

        Variables.Instance.currentExercice = Variables.Exercices.RFT;
        Frames(1);
        Assert.False(rod.VVSDBackgroundPivot.gameObject.activeSelf);
        Assert.True(rod.RFT_Box.gameObject.activeSelf);
        Assert.Equal(345, rod.RFTBackgroundPivot.localEulerAngles.z, 3);
        Assert.Equal(2, rod.verticalBar.localScale.y);
        Assert.Equal(new Vector3(1, 0.5f, 1), rod.RodPivot.localScale);

        Variables.Instance.currentMode = Variables.Modes.HORIZONTAL;
        Frames(1);
        Assert.True(rod.horizontalBar.gameObject.activeSelf);
        Assert.Equal(new Vector3(0.5f, 1, 1), rod.RodPivot.localScale);

        Variables.Instance.currentRFTType = Variables.RFTTypes.ROOM;
        Frames(1);
        Assert.True(rod.RFT_Room.gameObject.activeSelf);
        Assert.Equal(1, rod.horizontalBar.localScale.y);
        Assert.Equal(new Vector3(1, 1, 1), rod.RodPivot.localScale);
    }

    [Fact]
    public void TheMirrorKeyFlipsTheFrameAndTheSpin()
    {
        Connect();
        Input.Press(KeyCode.I);
        PlayerLoop.Frame(0);
        Frames(10);
        Assert.Equal(15, Variables.Instance.RFTAngle);
        Assert.Equal(330, rod.VVSDBackgroundPivot.localEulerAngles.z, 3);
    }

    [Fact]
    public void TheHeadLockSwitchMakesTheRodFollowTheCamera()
    {
        Connect();
        var inverted = new List<bool>();
        var handle = ui.Switch_Asservissement.targetGraphic;
        ui.Switch_Asservissement.OnInvertedValueChanged.AddListener(inverted.Add);
        ui.Switch_Asservissement.isOn = true;
        Frames(4);
        Assert.Same(rod.mainCamera.transform, rod.RodObjects.parent);
        Assert.Equal((Vector2.zero, new Vector2(0.5f, 1)), (handle.GetComponent<RectTransform>().anchorMin, handle.GetComponent<RectTransform>().anchorMax));
        Assert.Equal(Color.green, handle.color);
        ui.Switch_Asservissement.isOn = false;
        Frames(4);
        Assert.Null(rod.RodObjects.parent);
        Assert.Equal((new Vector2(0.5f, 0), Vector2.one), (handle.GetComponent<RectTransform>().anchorMin, handle.GetComponent<RectTransform>().anchorMax));
        Assert.Equal(Color.red, handle.color);
        Assert.Equal(new[] { false, true }, inverted);
    }

    [Fact]
    public void TheSlidersWriteTheValuesDistanceAndSpeedRounded()
    {
        Connect();
        ui.Slider_backgroundSize.value = 1.6f;
        ui.Slider_scrollSpeed.value = 29.6f;
        ui.Slider_tolerence.value = 7.5f;
        Frames(1);
        Assert.Equal(2, Variables.Instance.VVSDRodDistance);
        Assert.Equal(30, Variables.Instance.rotationSpeed);
        Assert.Equal(7.5f, Variables.Instance.headAngleTolerance);
    }

    [Fact]
    public void ThePanelColoursTheHeadAngleAndNamesTheMode()
    {
        Connect(@"{""modeInclinaison"":true}");
        Head(24);
        Frames(1);
        Assert.Equal("<color=#00ff00>24.0</color>", ui.Text_HeadAngle.text);
        Head(26);
        Frames(1);
        Assert.Equal("<color=#ff0000>26.0</color>", ui.Text_HeadAngle.text);
        Assert.Equal("Verticale", ui.Text_Mode.text);
    }

    [Fact]
    public void EscapeAndTheQuitButtonSendTheResultsAndValuesThenQuit()
    {
        Press(KeyCode.Escape);
        Assert.Equal(1, quits);
        Connect();
        Press(KeyCode.Escape);
        Assert.Equal(2, quits);
        Assert.NotNull(Received()["angleResult"]);
        Assert.Equal(20, (float)Received()["angles"][0]);
        ui.QuitButtonPressed();
        Assert.Equal(3, quits);
        Assert.NotNull(Received()["angleResult"]);
        Assert.Equal(20, (float)Received()["angles"][0]);
    }

    [Fact]
    public void TheTrackpadHoldsAReplacedBallAndTheReleaseThrowsIt()
    {
        Func<GameObject> ball = () => PlayerLoop.Objects.Single(o => o.name.EndsWith("(Clone)"));
        rod.trackpadAction.SetState(SteamVR_Input_Sources.LeftHand, true);
        Frames(1);
        var first = ball();
        Assert.Same(rod.leftController.transform, first.transform.parent);
        Assert.True(first.GetComponent<Rigidbody>().isKinematic);
        rod.trackpadAction.SetState(SteamVR_Input_Sources.LeftHand, false);
        Frames(1);
        Assert.Null(first.transform.parent);
        Assert.False(first.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(new Vector3(0, 0, 3), first.GetComponent<Rigidbody>().velocity);
        rod.trackpadAction.SetState(SteamVR_Input_Sources.LeftHand, true);
        Frames(1);
        Assert.True(first == null);
        Assert.True(ball().GetComponent<Rigidbody>().isKinematic);
    }
}
