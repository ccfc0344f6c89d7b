// Stand-in for the host program: the build-automation tool that loads RentaRel's actions through its
// Custom Action API over COM is not part of this repository and is not rebuilt. This console program
// does the host's part and no more: it reads a project file, creates the actions, calls their
// design-time load, validates and runs each by its kind, prints the log and keeps project objects by
// name. Tokens are kept in plain text, so DecryptString returns its input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RentaRel.ActionHost
{
    public sealed class Host
    {
        private const string Api = "RentaRel.CustomActionApi.Interop.";

        /// <summary>
        /// One action of the project, with its properties and, for an iterator, the actions inside
        /// its loop.
        /// </summary>
        private sealed class Step
        {
            public object Action;
            public string Title;
            public string Kind;
            public string Variable;
            public OrderedDictionary<string, object> Properties = new OrderedDictionary<string, object>();
            public Dictionary<string, string> Aliases = new Dictionary<string, string>();
            public List<Step> Steps = new List<Step>();
        }

        private readonly TextWriter _log;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OrderedDictionary<string, object>> _options = new Dictionary<string, OrderedDictionary<string, object>>();
        private readonly List<string> _fileSets = new List<string>();
        private readonly List<KeyValuePair<string, string>> _propertySets = new List<KeyValuePair<string, string>>();
        private readonly List<object> _projectObjects = new List<object>();
        private readonly List<Step> _mailboxes = new List<Step>();
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        private string _indent = "";
        private volatile bool _stop;
        private volatile Step _running;

        public Host(TextWriter log)
        {
            _log = log;
        }

        public IDictionary<string, object> Variables
        {
            get { return _variables; }
        }

        /// <summary>
        /// Runs the project file and returns 0 when every action succeeded, 1 otherwise.
        /// </summary>
        public int Run(string projectFile)
        {
            bool ok;
            try
            {
                List<Step> steps = Load(projectFile);
                ok = LoadDesignTime(steps) && RunSteps(steps);
            }
            catch (Exception e)
            {
                Print("Error", e.Message);
                ok = false;
            }
            _log.WriteLine(ok ? "Run succeeded." : "Run failed.");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// As Ctrl+C: signals the stop, and aborts the running action where it supports abort.
        /// </summary>
        public void Stop()
        {
            _stop = true;
            Step step = _running;
            if (step != null && step.Kind == "ICustomAction" && (bool)ComObject.Call(step.Action, step.Kind, "SupportsAbort"))
                ComObject.Call(step.Action, step.Kind, "AbortAction", Context(step));
        }

        #region Project file

        private List<Step> Load(string projectFile)
        {
            JsonElement project = JsonDocument.Parse(File.ReadAllText(projectFile)).RootElement;
            string dir = Path.GetDirectoryName(Path.GetFullPath(projectFile));

            _assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "RentaRel*.dll"))
                _assemblies.Add(Assembly.LoadFrom(file));
            foreach (JsonElement file in Items(project, "assemblies"))
                _assemblies.Add(Assembly.LoadFrom(Path.Combine(dir, file.GetString())));

            foreach (JsonProperty variable in Object(project, "variables"))
                _variables[variable.Name] = Value(variable.Value);
            foreach (JsonElement options in Items(project, "options"))
                _options[options.GetProperty("category").GetString() + "/" + options.GetProperty("name").GetString()] = Values(options);
            foreach (JsonElement fileSet in Items(project, "fileSets"))
                _fileSets.Add(fileSet.GetString());
            foreach (JsonElement propertySet in Items(project, "propertySets"))
                _propertySets.Add(new KeyValuePair<string, string>(propertySet.GetProperty("name").GetString(), propertySet.GetProperty("type").GetString()));
            return Steps(project);
        }

        private List<Step> Steps(JsonElement parent)
        {
            List<Step> steps = new List<Step>();
            foreach (JsonElement item in Items(parent, "actions"))
            {
                string typeName = item.GetProperty("action").GetString();
                Type type = _assemblies.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                if (type == null)
                    throw new InvalidOperationException("Action class not found: " + typeName);
                Step step = new Step { Action = Activator.CreateInstance(type, true), Properties = Values(item), Steps = Steps(item) };
                step.Title = item.TryGetProperty("name", out JsonElement name) ? name.GetString() : type.Name;
                step.Kind = new[] { "ICustomExecuteAction", "ICustomIteratorAction", "ICustomAction" }.First(k => type.GetInterface(k) != null);
                step.Variable = item.TryGetProperty("variable", out JsonElement variable) ? variable.GetString() : null;
                foreach (JsonProperty alias in Object(item, "aliases"))
                    step.Aliases[alias.Name] = alias.Value.GetString();
                steps.Add(step);
            }
            return steps;
        }

        private static IEnumerable<JsonElement> Items(JsonElement parent, string name)
        {
            return parent.TryGetProperty(name, out JsonElement items) ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }

        private static IEnumerable<JsonProperty> Object(JsonElement parent, string name)
        {
            return parent.TryGetProperty(name, out JsonElement items) ? items.EnumerateObject() : Enumerable.Empty<JsonProperty>();
        }

        private static OrderedDictionary<string, object> Values(JsonElement parent)
        {
            OrderedDictionary<string, object> values = new OrderedDictionary<string, object>();
            foreach (JsonProperty property in Object(parent, "properties"))
                values[property.Name] = Value(property.Value);
            return values;
        }

        /// <summary>
        /// Property values are typed as the JSON gives them: bool, int, double or string.
        /// </summary>
        private static object Value(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    return value.TryGetInt32(out int number) ? (object)number : value.GetDouble();
                default:
                    return value.GetString();
            }
        }

        #endregion

        #region Running

        /// <summary>
        /// As when a project opens: each action's design-time load, where connect actions register
        /// their connection objects, and a mailbox for each mailbox action.
        /// </summary>
        private bool LoadDesignTime(List<Step> steps)
        {
            foreach (Step step in steps)
            {
                if (step.Action.GetType().GetInterface("ICustomActionMailbox") != null)
                {
                    _mailboxes.Add(step);
                    ComObject.Call(step.Action, "ICustomActionMailbox", "RegisterMailbox", Mailbox(step));
                }
                try
                {
                    if (step.Action.GetType().GetInterface("ICustomActionDesignTime") != null)
                        ComObject.Call(step.Action, "ICustomActionDesignTime", "OnLoaded", Context(step));
                }
                catch (Exception e)
                {
                    Print("Error", step.Title + " failed to load. " + e.Message);
                    return false;
                }
                if (!LoadDesignTime(step.Steps))
                    return false;
            }
            return true;
        }

        private bool RunSteps(List<Step> steps)
        {
            foreach (Step step in steps)
            {
                if (_stop)
                {
                    Print("Error", "Stopped by user");
                    return false;
                }
                if (!RunStep(step))
                    return false;
            }
            return true;
        }

        private bool RunStep(Step step)
        {
            _log.WriteLine(_indent + "== " + step.Title);
            if (!(bool)ComObject.Call(step.Action, step.Kind, "OnValidate", Context(step)))
            {
                Print("Error", step.Title + " failed validation");
                return false;
            }
            Step outer = _running;
            _running = step;
            bool ok;
            try
            {
                if (step.Kind == "ICustomExecuteAction")
                    ok = RunProgram(step);
                else if (step.Kind == "ICustomIteratorAction")
                    ok = RunIterator(step);
                else
                    ok = (bool)ComObject.Call(step.Action, step.Kind, "OnExecute", Context(step));
            }
            catch (Exception e)
            {
                Print("Error", e.Message);
                ok = false;
            }
            finally
            {
                _running = outer;
            }
            _log.WriteLine(_indent + "== " + step.Title + (ok ? " succeeded" : " failed"));
            return ok;
        }

        /// <summary>
        /// Gives the loop variable each value in turn and runs the actions inside the loop.
        /// </summary>
        private bool RunIterator(Step step)
        {
            List<string> values = new List<string>();
            Members list = new Members { ["Add"] = a => { values.Add((string)a[0]); return values.Count - 1; } };
            if ((bool)ComObject.Call(step.Action, step.Kind, "IsVariableCompulsory", Context(step)) && string.IsNullOrEmpty(step.Variable))
            {
                Print("Error", step.Title + " needs a loop variable");
                return false;
            }
            if (!(bool)ComObject.Call(step.Action, step.Kind, "OnInitialiseIterator", Context(step), list))
                return false;
            for (int i = 0; i < values.Count; i++)
            {
                string value = (string)ComObject.Call(step.Action, step.Kind, "OnGetCurrentValue", Context(step), list, i);
                if (!string.IsNullOrEmpty(step.Variable))
                    SetVariable(step.Variable, value);
                _indent += "  ";
                bool ok = RunSteps(step.Steps);
                _indent = _indent.Substring(2);
                if (!ok)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The program flow: the action sets the run flags and the command line, the host starts the
        /// program and hands each output line and the exit code back.
        /// </summary>
        private bool RunProgram(Step step)
        {
            CommandLine commandLine = new CommandLine();
            object[] flags = { Context(step), commandLine.Members(), true, true, true, true, true };
            if (!(bool)ComObject.Call(step.Action, step.Kind, "BeforeExecute", flags))
                return false;
            string path = (string)ComObject.Call(step.Action, step.Kind, "GetExecutablePath", Context(step));
            if (path == null || !(bool)ComObject.Call(step.Action, step.Kind, "GetCommandLine", Context(step), commandLine.Members()))
                return false;
            ProcessStartInfo start = new ProcessStartInfo(path, commandLine.ToString())
            {
                WorkingDirectory = (string)ComObject.Call(step.Action, step.Kind, "GetStartDir", Context(step)),
                RedirectStandardOutput = (bool)flags[2],
                RedirectStandardError = (bool)flags[3],
                CreateNoWindow = (bool)flags[5],
            };
            Print("Information", "Running " + path + " " + commandLine);
            List<KeyValuePair<string, string>> held = new List<KeyValuePair<string, string>>();
            object gate = new object();
            Action<string, string> output = (member, line) =>
            {
                if (line == null)
                    return;
                lock (gate)
                {
                    if ((bool)flags[4])
                        ComObject.Call(step.Action, step.Kind, member, Context(step), line);
                    else
                        held.Add(new KeyValuePair<string, string>(member, line));
                }
            };
            using (Process process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += (s, e) => output("OnStdOut", e.Data);
                process.ErrorDataReceived += (s, e) => output("OnStdErr", e.Data);
                process.Start();
                if (start.RedirectStandardOutput)
                    process.BeginOutputReadLine();
                if (start.RedirectStandardError)
                    process.BeginErrorReadLine();
                if (!(bool)flags[6])
                    return true;
                while (!process.WaitForExit(200))
                    if (_stop)
                        process.Kill(true);
                process.WaitForExit();
                foreach (KeyValuePair<string, string> line in held)
                    ComObject.Call(step.Action, step.Kind, line.Key, Context(step), line.Value);
                bool success = (bool)ComObject.Call(step.Action, step.Kind, "OnInterpretResult", Context(step), process.ExitCode);
                return (bool)ComObject.Call(step.Action, step.Kind, success ? "OnSuccess" : "OnFailure", Context(step), process.ExitCode);
            }
        }

        #endregion

        #region Host objects

        /// <summary>
        /// One context serves every kind of call: the action calls only the members of the context
        /// interface it is given.
        /// </summary>
        private Members Context(Step step)
        {
            Assembly api = step.Action.GetType().Assembly;
            return new Members
            {
                ["get_Properties"] = a => Store(step.Properties, step.Aliases, api, true),
                ["ExpandExpression"] = a => Expand((string)a[0], (bool)a[1]),
                ["GetOptionsObject"] = a => _options.TryGetValue(a[0] + "/" + a[1], out OrderedDictionary<string, object> options)
                    ? new Members { ["get_Properties"] = b => Store(options, new Dictionary<string, string>(), api, false) }
                    : null,
                ["get_FileSetService"] = a => new Members
                {
                    ["GetFileSetList"] = b => new Members { ["get_Count"] = c => _fileSets.Count, ["FileSets"] = c => new Members() },
                    ["GetFileSetByName"] = b => _fileSets.Contains((string)b[0]) ? new Members() : null,
                },
                ["get_PropertySetService"] = a => new Members
                {
                    ["GetPropertySetList"] = b =>
                    {
                        string[] types = ((string)b[0]).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        int count = _propertySets.Count(p => types.Length == 0 || types.Contains(p.Value));
                        return new Members { ["get_Count"] = c => count, ["get_PropertySets"] = c => new Members() };
                    },
                    ["GetPropertySetByName"] = b => _propertySets.Any(p => p.Key == (string)b[0]) ? new Members() : null,
                },
                ["get_ProjectObjectService"] = a => ProjectObjects(),
                ["get_IsStopSignalled"] = a => _stop,
                ["SetVariable"] = a => SetVariable((string)a[0], a[1]),
                ["SendLogMessage"] = a => Print(a[1].ToString().Substring(2), (string)a[0]),
                ["SendProgressMessage"] = a => Print("Progress " + a[1] + "%", (string)a[0]),
                ["StartMessageGroup"] = a => { Print("Group", (string)a[0]); _indent += "  "; return null; },
                ["EndMessageGroup"] = a => { _indent = _indent.Substring(Math.Min(2, _indent.Length)); return null; },
                ["DecryptString"] = a => a[0],
                ["SendValidationErrorMessage"] = a => Print("Validation error", "[" + a[0] + "] " + a[1]),
                ["SendOptionsValidationError"] = a => Print("Options validation error", (string)a[0]),
            };
        }

        /// <summary>
        /// Property values by name. A changed action property is printed, as the host would save it
        /// into the project.
        /// </summary>
        private Members Store(OrderedDictionary<string, object> values, Dictionary<string, string> aliases, Assembly api, bool printChanges)
        {
            Func<object[], object> get = a => values.TryGetValue((string)a[0], out object value) ? value : null;
            Func<string, Func<object[], object>> set = kind => a =>
            {
                values[(string)a[0]] = a[1];
                return printChanges ? Print("Property", a[0] + " = " + a[1] + " (" + kind + ")") : null;
            };
            return new Members
            {
                ["IndexOf"] = a => values.IndexOf((string)a[0]),
                ["get_Items"] = a => ComObject.Wrap(new Members
                {
                    ["get_Alias"] = b => aliases.TryGetValue(values.GetAt((int)a[0]).Key, out string alias) ? alias : "",
                }, api.GetType(Api + "IProperty")),
                ["get_PropertyAsString"] = a => Convert.ToString(get(a), CultureInfo.InvariantCulture),
                ["get_PropertyAsVariant"] = get,
                ["get_PropertyAsInteger"] = a => Convert.ToInt32(get(a) ?? 0, CultureInfo.InvariantCulture),
                ["set_PropertyAsString"] = set("String"),
                ["set_PropertyAsVariant"] = set("Variant"),
                ["set_PropertyAsInteger"] = set("Integer"),
                ["set_PropertyAsDouble"] = set("Double"),
                ["set_PropertyAsBoolean"] = set("Boolean"),
            };
        }

        /// <summary>
        /// Objects are kept by the name and category that they carry themselves.
        /// </summary>
        private Members ProjectObjects()
        {
            Func<object, string, string> read = (o, property) => (string)o.GetType().GetProperty(property).GetValue(o);
            Func<object[], object> find = a => _projectObjects.FirstOrDefault(o => read(o, "Name") == (string)a[0] && read(o, "Category") == (string)a[1]);
            return new Members
            {
                ["RegisterObject"] = a => { _projectObjects.Add(a[0]); return null; },
                ["UnRegisterObject"] = a => _projectObjects.Remove(a[0]),
                ["IsDuplicateObject"] = a => find(a) != null,
                ["AquireProjectObject"] = find,
                ["ReleaseObject"] = a => null,
            };
        }

        /// <summary>
        /// Hands each message an action sends to every other mailbox action.
        /// </summary>
        private Members Mailbox(Step sender)
        {
            Func<object, string, object> read = (message, name) => ComObject.Call(message, "ICustomActionMessage", name);
            return new Members
            {
                ["RegisterMailbox"] = a => null,
                ["UnregisterMailbox"] = a => null,
                ["Receive"] = a =>
                {
                    Print("Mail", read(a[0], "get_Name") + " (" + read(a[0], "get_Params") + ")");
                    Members message = new Members { ["get_Name"] = b => read(a[0], "get_Name"), ["get_Params"] = b => read(a[0], "get_Params") };
                    foreach (Step receiver in _mailboxes.Where(m => m != sender))
                        ComObject.Call(receiver.Action, "ICustomActionMailbox", "Receive", message, Context(receiver));
                    return null;
                },
            };
        }

        /// <summary>
        /// Replaces %Name% with the variable's value. An unknown name is an error when asked for, and
        /// is left as written otherwise.
        /// </summary>
        private string Expand(string expression, bool errorOnUnknown)
        {
            return Regex.Replace(expression, "%([^%]+)%", m =>
            {
                if (_variables.TryGetValue(m.Groups[1].Value, out object value))
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                if (errorOnUnknown)
                    throw new System.Runtime.InteropServices.COMException("Unknown variable " + m.Groups[1].Value);
                return m.Value;
            });
        }

        private object SetVariable(string name, object value)
        {
            _variables[name] = value;
            return Print("Variable", name + " = " + Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private object Print(string kind, string message)
        {
            lock (_log)
                _log.WriteLine(_indent + "[" + kind + "] " + message);
            return null;
        }

        #endregion
    }
}
