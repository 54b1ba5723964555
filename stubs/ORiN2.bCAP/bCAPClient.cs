// Stand-in for the DENSO ORiN2 b-CAP client library (ORiN2.bCAP, not served by NuGet): the service,
// controller, robot and variable calls the gateway makes, over an in-memory controller image
// (bCAPControllerMemory) registered under the host of the connection string. Handles are positive integers
// as b-CAP hands them out; variable values take the CAO type of their symbol (IOn bool, In int, Fn float,
// Dn double, Sn string, Pn/Jn/Vn double arrays). A host with no image, or an image taken offline, fails the
// calls as a lost b-CAP connection does.
namespace ORiN2.bCAP
{
    /// <summary>
    /// The in-memory image of one DENSO controller (RC8/RC9): its variables by symbol and the robot's joint
    /// angles in degrees. A symbol is IO/I/F/D/S/P/J/V followed by its number (0..VariableCount-1).
    /// </summary>
    public sealed class bCAPControllerMemory
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bCAPControllerMemory> Registry = new(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex SymbolRegex = new("^(IO|I|F|D|S|P|J|V)(\\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase);
        private double[] _joints;

        public bCAPControllerMemory(int jointCount = 6, int variableCount = 1000)
        {
            _joints = new double[jointCount];
            VariableCount = variableCount;
        }

        public object SyncRoot { get; } = new();
        public int VariableCount { get; }

        /// <summary>False: the controller is unreachable (connects fail, handles of connected clients fail).</summary>
        public bool Online { get; set; } = true;

        /// <summary>Number of Controller_Connect calls answered so far.</summary>
        public int Connects { get; internal set; }

        public static void Register(string host, bCAPControllerMemory controller) => Registry[host.Trim()] = controller;

        public static void Unregister(string host) => Registry.TryRemove(host.Trim(), out _);

        internal static bCAPControllerMemory? Find(string host) => Registry.TryGetValue(host.Trim(), out var c) ? c : null;

        public object Get(string symbol)
        {
            lock (SyncRoot)
            {
                var key = Canonical(symbol);
                var value = _variables.TryGetValue(key, out var v) ? v : InitialValue(key);
                return value is Array array ? array.Clone() : value;
            }
        }

        public void Set(string symbol, object value)
        {
            lock (SyncRoot)
            {
                var key = Canonical(symbol);
                _variables[key] = Coerce(_variables.TryGetValue(key, out var v) ? v : InitialValue(key), value);
            }
        }

        public void SetJoints(params double[] degrees)
        {
            lock (SyncRoot) _joints = (double[])degrees.Clone();
        }

        internal double[] Joints()
        {
            lock (SyncRoot) return (double[])_joints.Clone();
        }

        /// <summary>The canonical symbol (upper-case prefix); throws for a symbol the controller does not hold.</summary>
        internal string Canonical(string symbol)
        {
            var m = SymbolRegex.Match(symbol?.Trim() ?? "");
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out var index) || index >= VariableCount)
                throw new InvalidOperationException($"E_VARIABLE_NOT_FOUND (0x80000036): '{symbol}'");
            return m.Groups[1].Value.ToUpperInvariant() + index;
        }

        /// <summary>The value a fresh controller holds for a symbol, typed by its prefix.</summary>
        internal static object InitialValue(string name)
        {
            string prefix = new(name.TakeWhile(char.IsLetter).ToArray());
            return prefix.ToUpperInvariant() switch
            {
                "IO" => false,
                "I" => 0,
                "F" => 0f,
                "D" => 0d,
                "S" => "",
                "P" => new double[7],
                "J" => new double[8],
                "V" => new double[3],
                _ => 0
            };
        }

        /// <summary>Writes keep the type the variable already has.</summary>
        internal static object Coerce(object current, object value) => current switch
        {
            bool => Convert.ToBoolean(value),
            int => Convert.ToInt32(value),
            float => Convert.ToSingle(value),
            double => Convert.ToDouble(value),
            string => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            double[] shape => value switch
            {
                double[] d when d.Length == shape.Length => (double[])d.Clone(),
                float[] f when f.Length == shape.Length => f.Select(x => (double)x).ToArray(),
                object[] o when o.Length == shape.Length => o.Select(x => Convert.ToDouble(x)).ToArray(),
                _ => throw new InvalidCastException($"expected an array of {shape.Length} numbers")
            },
            _ => value
        };
    }

    public class bCAPClient : IDisposable
    {
        private sealed class Controller
        {
            public string Name = "";
            public bCAPControllerMemory Memory = null!;
        }

        private readonly object _sync = new();
        private readonly Dictionary<int, Controller> _controllers = [];
        private readonly Dictionary<int, (Controller Owner, string Name)> _variables = [];
        private readonly Dictionary<int, Controller> _robots = [];
        private bCAPControllerMemory? _memory;
        private int _nextHandle;
        private bool _started;

        /// <summary>Opens a client for a connection string such as "tcp:host[:port]".</summary>
        public bCAPClient(string connection, int timeout, int retry)
        {
            if (string.IsNullOrWhiteSpace(connection)) throw new ArgumentException("connection string is empty", nameof(connection));
            var scheme = connection.Split(':', 2);
            if (scheme.Length < 2 || string.IsNullOrWhiteSpace(scheme[1]) ||
                !(scheme[0].Equals("tcp", StringComparison.OrdinalIgnoreCase) || scheme[0].Equals("udp", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("connection string must be tcp:host or udp:host", nameof(connection));
            if (timeout <= 0) throw new ArgumentOutOfRangeException(nameof(timeout));
            if (retry < 0) throw new ArgumentOutOfRangeException(nameof(retry));
            // Timeout and Retry are only checked and stored in this stub; no call waits on them or
            // retries, whereas the real client applies them to its exchanges with the controller.
            Connection = connection;
            Host = scheme[1].Trim();
            Timeout = timeout;
            Retry = retry;
        }

        public string Connection { get; }
        public string Host { get; }
        public int Timeout { get; }
        public int Retry { get; }
        public string ServiceOptions { get; private set; } = "";

        /// <summary>Opens the b-CAP session with the controller at the connection's host.</summary>
        public void Service_Start(string option)
        {
            lock (_sync)
            {
                var memory = bCAPControllerMemory.Find(Host);
                if (memory is null || !memory.Online)
                    throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionRefused);
                _memory = memory;
                _started = true;
                ServiceOptions = option ?? "";
            }
        }

        public void Service_Stop()
        {
            lock (_sync)
            {
                _started = false;
                _memory = null;
                _controllers.Clear();
                _variables.Clear();
                _robots.Clear();
            }
        }

        public int Controller_Connect(string name, string provider, string machine, string option)
        {
            lock (_sync)
            {
                var memory = Session();
                if (string.IsNullOrWhiteSpace(provider) || !provider.StartsWith("CaoProv.DENSO.", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"E_PROVIDER_NOT_FOUND: '{provider}'");
                lock (memory.SyncRoot) memory.Connects++;
                var handle = ++_nextHandle;
                _controllers[handle] = new Controller { Name = name ?? "", Memory = memory };
                return handle;
            }
        }

        public void Controller_Disconnect(int controller)
        {
            lock (_sync)
            {
                if (!_controllers.Remove(controller, out var owner)) throw InvalidHandle(controller);
                foreach (var key in _variables.Where(v => v.Value.Owner == owner).Select(v => v.Key).ToList()) _variables.Remove(key);
                foreach (var key in _robots.Where(r => r.Value == owner).Select(r => r.Key).ToList()) _robots.Remove(key);
            }
        }

        /// <summary>
        /// The name and option arguments are ignored in this stub, so any robot name yields a new
        /// handle, whereas the real call passes both to the controller, which resolves the robot by
        /// name.
        /// </summary>
        public int Controller_GetRobot(int controller, string name, string option)
        {
            lock (_sync)
            {
                var owner = ControllerOf(controller);
                var handle = ++_nextHandle;
                _robots[handle] = owner;
                return handle;
            }
        }

        public int Controller_GetVariable(int controller, string name, string option)
        {
            lock (_sync)
            {
                var owner = ControllerOf(controller);
                if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("variable name is empty", nameof(name));
                var key = owner.Memory.Canonical(name);
                var handle = ++_nextHandle;
                _variables[handle] = (owner, key);
                return handle;
            }
        }

        public object Variable_GetValue(int variable)
        {
            lock (_sync)
            {
                var (owner, name) = VariableOf(variable);
                return owner.Memory.Get(name);
            }
        }

        public void Variable_PutValue(int variable, object value)
        {
            lock (_sync)
            {
                var (owner, name) = VariableOf(variable);
                owner.Memory.Set(name, value);
            }
        }

        /// <summary>Runs a robot command; CurAngle returns the current joint angles in degrees.</summary>
        public object Robot_Execute(int robot, string command, object param)
        {
            // Only CurAngle and CurJnt are answered here, both from the joint angles of the image,
            // and any other command throws NotSupportedException in this stub, whereas the real
            // Robot_Execute passes the command and its parameter to the controller, which carries
            // out the many commands it supports.
            lock (_sync)
            {
                Session();
                if (!_robots.TryGetValue(robot, out var owner)) throw InvalidHandle(robot);
                return command switch
                {
                    "CurAngle" => owner.Memory.Joints(),
                    "CurJnt" => owner.Memory.Joints(),
                    _ => throw new NotSupportedException($"robot command '{command}' is not available")
                };
            }
        }

        public void Robot_Release(int robot)
        {
            lock (_sync)
                if (!_robots.Remove(robot)) throw InvalidHandle(robot);
        }

        public void Dispose() => Service_Stop();

        private bCAPControllerMemory Session()
        {
            if (!_started || _memory is null) throw new InvalidOperationException("b-CAP service is not started");
            if (!_memory.Online) throw new System.IO.IOException($"b-CAP connection to {Host} lost");
            return _memory;
        }

        private Controller ControllerOf(int handle)
        {
            Session();
            return _controllers.TryGetValue(handle, out var owner) ? owner : throw InvalidHandle(handle);
        }

        private (Controller Owner, string Name) VariableOf(int handle)
        {
            Session();
            return _variables.TryGetValue(handle, out var entry) ? entry : throw InvalidHandle(handle);
        }

        private static Exception InvalidHandle(int handle) => new InvalidOperationException($"invalid b-CAP handle {handle}");
    }
}
