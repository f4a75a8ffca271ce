using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Solvira.PatientManager;

/// <summary>
/// The test's values, sent by the Patient Manager when it connects, and the results sent back to it.
/// </summary>
public class Variables
{
    public static Variables Instance { get; } = new Variables();

    public enum Modes { VERTICAL, HORIZONTAL }
    public enum Types { ROD, IMAGE }
    public enum Exercices { VVSD, RFT }
    public enum RFTTypes { BOX, ROOM }

    public Exercices currentExercice;
    public Modes currentMode;
    public Types currentType;
    public RFTTypes currentRFTType;
    // The rod's start angle for each measure
    public List<float> angles = new List<float>();
    public List<float> headAngles = new List<float>();
    public bool modeInclinaison;
    public float headAngleTolerance;
    public bool asservissement;
    public float VVSDRodDistance;
    public float rotationSpeed;
    public float RFTAngle;
    public bool showArrows;
    public int imageIndex;

    // Results: rod angle and head angle for each measure; in tilt mode a row for each head angle, a cell for each start angle
    [JsonIgnore]
    public List<float[]> angleResult = new List<float[]>();
    [JsonIgnore]
    public float[][] titledAngleResult;

    public void SendResultsToGP()
    {
        Communication.Send(JsonConvert.SerializeObject(new { angleResult, titledAngleResult }));
    }

    public void SendParamsToGP()
    {
        Communication.Send(JsonConvert.SerializeObject(this, new StringEnumConverter()));
    }
}
