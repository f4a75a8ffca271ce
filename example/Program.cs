// Does Unity's part: builds the objects that the scripts reference, runs frames in real time and feeds them
// the headset's pose and the controllers from commands typed on standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;

public static class Program
{
    public static void Main(string[] args)
    {
        var ui = BuildScene(args.Length > 0 ? int.Parse(args[0]) : (int?)null);
        var quit = false;
        Application.quitting += () => quit = true;

        var commands = new ConcurrentQueue<string>();
        var inputEnded = false;
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) commands.Enqueue(line);
            inputEnded = true;
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed;
        while (!quit)
        {
            bool typed = false;
            while (commands.TryDequeue(out var command))
            {
                Apply(ui, command);
                typed = true;
            }
            var now = clock.Elapsed;
            PlayerLoop.Frame((float)(now - last).TotalSeconds);
            last = now;
            if (typed) Show(ui);
            if (inputEnded && commands.IsEmpty) break;
            Thread.Sleep(1000 / 60);
        }
        PlayerLoop.DestroyScene();
    }

    /// <summary>
    /// The scene: a GameObject for each object that the scripts reference, named after its field.
    /// </summary>
    public static UIManager BuildScene(int? port)
    {
        var communication = new GameObject("Communication").AddComponent<Communication>();
        if (port.HasValue) communication.port = port.Value;
        var rod = new GameObject("SubjectiveVerticalRotation").AddComponent<SubjectiveVerticalRotation>();
        var ui = new GameObject("UIManager").AddComponent<UIManager>();
        ui.subjectiveVerticalRotation = rod;
        foreach (var owner in new Component[] { rod, ui })
        {
            foreach (var field in owner.GetType().GetFields().Where(f => typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && f.GetValue(owner) == null))
            {
                var gameObject = new GameObject(field.Name);
                field.SetValue(owner, field.FieldType == typeof(GameObject) ? gameObject : gameObject.GetComponent(field.FieldType) ?? gameObject.AddComponent(field.FieldType));
            }
        }

        rod.triggerAction = new SteamVR_Action_Boolean();
        rod.trackpadAction = new SteamVR_Action_Boolean();
        rod.parameters.Add(new SubjectiveVerticalRotation.SubjectiveVerticalParameters { exercice = Variables.Exercices.VVSD, rodLengths = 1 });
        rod.parameters.Add(new SubjectiveVerticalRotation.SubjectiveVerticalParameters { exercice = Variables.Exercices.RFT, rodLengths = 2 });
        // The room frame's entry, last
        rod.parameters.Add(new SubjectiveVerticalRotation.SubjectiveVerticalParameters { exercice = Variables.Exercices.RFT, rodLengths = 1 });
        rod.rodImages = new[] { new Sprite { name = "blank" }, new Sprite { name = "blank" } };
        rod.prefabBall.gameObject.AddComponent<Rigidbody>();
        // An asset: only its clones are in the view
        rod.prefabBall.gameObject.SetActive(false);

        var handle = new GameObject("Switch_Asservissement_Handle");
        handle.AddComponent<RectTransform>();
        ui.Switch_Asservissement.targetGraphic = handle.AddComponent<Image>();
        ui.Switch_Asservissement.OnInvertedValueChanged = new SwitchBlock.UnityEventBool();
        ui.Switch_Asservissement.onValueChanged.AddListener(ui.ChangeAsservissement);
        return ui;
    }

    static void Apply(UIManager ui, string command)
    {
        var rod = ui.subjectiveVerticalRotation;
        var word = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (word[0])
            {
                case "key": Input.Press(Enum.Parse<KeyCode>(word[1])); break;
                case "axis": Input.SetAxis(word[1], Number(word[2])); break;
                case "trigger": rod.triggerAction.SetState(Hand(word[1]), word[2] == "on"); break;
                case "trackpad": rod.trackpadAction.SetState(Hand(word[1]), word[2] == "on"); break;
                case "head": rod.mainCamera.transform.localEulerAngles = new Vector3(0, 0, Number(word[1])); break;
                case "slider": ((SliderBlock)typeof(UIManager).GetField(word[1]).GetValue(ui)).value = Number(word[2]); break;
                case "switch": ui.Switch_Asservissement.isOn = word[1] == "on"; break;
                case "quit": ui.QuitButtonPressed(); break;
                default: throw new FormatException();
            }
        }
        catch (Exception)
        {
            Console.WriteLine("unknown command: " + command);
        }
    }

    static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    static SteamVR_Input_Sources Hand(string side)
    {
        return side == "left" ? SteamVR_Input_Sources.LeftHand : side == "right" ? SteamVR_Input_Sources.RightHand : throw new FormatException();
    }

    /// <summary>
    /// Stands in for the renderer: the clinician panel's texts and shown panels, and the patient's view.
    /// </summary>
    static void Show(UIManager ui)
    {
        var panel = typeof(UIManager).GetFields().Select(f => f.GetValue(ui)).OfType<UnityEngine.Object>().Where(o => !(o is SubjectiveVerticalRotation)).ToList();
        Console.WriteLine("panel: " + string.Join("  ", panel.OfType<Text>().Select(t => t.name + " " + t.text)));
        Console.WriteLine("shown: " + string.Join(" ", panel.Where(o => !(o is Text)).Select(o => o as GameObject ?? ((Component)o).gameObject).Where(g => g.activeSelf).Select(g => g.name)));
        var view = typeof(SubjectiveVerticalRotation).GetFields().Select(f => f.GetValue(ui.subjectiveVerticalRotation)).OfType<Component>().Select(c => c.gameObject)
            .Concat(PlayerLoop.Objects.Where(o => o.name.EndsWith("(Clone)")));
        Console.WriteLine("view: " + string.Join("  ", view.Where(g => g.activeSelf).Select(g => $"{g.name} z={g.transform.localEulerAngles.z:F1} scale={g.transform.localScale}")));
    }
}
