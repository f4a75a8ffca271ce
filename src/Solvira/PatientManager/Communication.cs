using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

namespace Solvira.PatientManager
{
    /// <summary>
    /// The link with the Patient Manager, the clinician's console: it connects to the headset and sends the
    /// test's values as one JSON line; the headset sends its results and values back, a JSON line each.
    /// </summary>
    public class Communication : MonoBehaviour
    {
        public static bool CommunicationEtablished;
        public static UnityEvent OnInitialization = new UnityEvent();
        private static TcpClient _patientManager;

        public int port = 5005;
        private TcpListener _listener;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private readonly byte[] _bytes = new byte[4096];
        private readonly char[] _chars = new char[4096];
        private readonly StringBuilder _received = new StringBuilder();

        private void Start()
        {
            _listener = TcpListener.Create(port);
            _listener.Start();
        }

        private void Update()
        {
            if (_patientManager == null && _listener.Pending())
            {
                _patientManager = _listener.AcceptTcpClient();
            }
            if (_patientManager == null) return;

            while (_patientManager.Available > 0)
            {
                int count = _patientManager.GetStream().Read(_bytes, 0, _bytes.Length);
                _received.Append(_chars, 0, _decoder.GetChars(_bytes, 0, count, _chars, 0));
            }
            for (int end; (end = _received.ToString().IndexOf('\n')) >= 0;)
            {
                string line = _received.ToString(0, end);
                _received.Remove(0, end + 1);
                if (line.Trim().Length > 0) Initialize(line);
            }
        }

        /// <summary>
        /// Takes the Patient Manager's values, lists replaced, and starts the test.
        /// </summary>
        private static void Initialize(string values)
        {
            var variables = Variables.Instance;
            JsonConvert.PopulateObject(values, variables, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            variables.titledAngleResult = variables.headAngles.Select(headAngle => new float[variables.angles.Count]).ToArray();
            variables.angleResult.Clear();
            CommunicationEtablished = true;
            OnInitialization.Invoke();
        }

        /// <summary>
        /// Sends one line to the Patient Manager; nothing while none is connected.
        /// </summary>
        public static void Send(string line)
        {
            if (_patientManager == null) return;
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            _patientManager.GetStream().Write(bytes, 0, bytes.Length);
        }

        private void OnDestroy()
        {
            _listener?.Stop();
            _patientManager?.Close();
            _patientManager = null;
        }
    }
}
