// Stand-in for the DENSO ORiN2 b-CAP client library (ORiN2.bCAP, not served by NuGet): the service,
// controller, robot and variable calls the gateway makes, over an in-memory controller image. Handles are
// positive integers as b-CAP hands them out; variable values take the CAO type of their symbol
// (IOn bool, In int, Fn float, Dn double, Sn string, Pn/Jn/Vn double arrays).
namespace ORiN2.bCAP
{
    public class bCAPClient : IDisposable
    {
        private sealed class Controller
        {
            public string Name = "";
            public readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase);
            public double[] Joints = new double[8];
        }

        private readonly object _sync = new();
        private readonly Dictionary<int, Controller> _controllers = [];
        private readonly Dictionary<int, (Controller Owner, string Name)> _variables = [];
        private readonly Dictionary<int, Controller> _robots = [];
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
            Connection = connection;
            Timeout = timeout;
            Retry = retry;
        }

        public string Connection { get; }
        public int Timeout { get; }
        public int Retry { get; }
        public string ServiceOptions { get; private set; } = "";

        public void Service_Start(string option)
        {
            lock (_sync) { _started = true; ServiceOptions = option ?? ""; }
        }

        public void Service_Stop()
        {
            lock (_sync)
            {
                _started = false;
                _controllers.Clear();
                _variables.Clear();
                _robots.Clear();
            }
        }

        public int Controller_Connect(string name, string provider, string machine, string option)
        {
            lock (_sync)
            {
                RequireStarted();
                if (string.IsNullOrWhiteSpace(provider)) throw new ArgumentException("provider is empty", nameof(provider));
                var handle = ++_nextHandle;
                _controllers[handle] = new Controller { Name = name ?? "" };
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
                var key = name.Trim();
                if (!owner.Variables.ContainsKey(key))
                    owner.Variables[key] = InitialValue(key);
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
                var value = owner.Variables[name];
                return value is Array array ? array.Clone() : value;
            }
        }

        public void Variable_PutValue(int variable, object value)
        {
            lock (_sync)
            {
                var (owner, name) = VariableOf(variable);
                owner.Variables[name] = Coerce(owner.Variables[name], value);
            }
        }

        /// <summary>Runs a robot command; CurAngle returns the current joint angles in degrees.</summary>
        public object Robot_Execute(int robot, string command, object param)
        {
            lock (_sync)
            {
                if (!_robots.TryGetValue(robot, out var owner)) throw InvalidHandle(robot);
                return command switch
                {
                    "CurAngle" => owner.Joints.Clone(),
                    "CurJnt" => owner.Joints.Clone(),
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

        private void RequireStarted()
        {
            if (!_started) throw new InvalidOperationException("b-CAP service is not started");
        }

        private Controller ControllerOf(int handle)
        {
            RequireStarted();
            return _controllers.TryGetValue(handle, out var owner) ? owner : throw InvalidHandle(handle);
        }

        private (Controller Owner, string Name) VariableOf(int handle)
        {
            RequireStarted();
            return _variables.TryGetValue(handle, out var entry) ? entry : throw InvalidHandle(handle);
        }

        private static Exception InvalidHandle(int handle) => new InvalidOperationException($"invalid b-CAP handle {handle}");

        /// <summary>The value a fresh controller holds for a symbol, typed by its prefix.</summary>
        private static object InitialValue(string name)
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
        private static object Coerce(object current, object value) => current switch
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
}
