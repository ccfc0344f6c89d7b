using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RentaRel.ActionHost;

namespace RentaRel.Tests
{
    /// <summary>
    /// Runs a project through the stand-in host, as its command line does, with the log kept.
    /// </summary>
    public sealed class ProjectRunner
    {
        private readonly StringWriter _log = new StringWriter();

        public ProjectRunner()
        {
            Host = new Host(_log);
        }

        public Host Host { get; private set; }

        public int ExitCode { get; private set; }

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        /// <summary>
        /// The project is an object serialized as the project file's JSON.
        /// </summary>
        public static ProjectRunner Run(object project)
        {
            ProjectRunner runner = new ProjectRunner();
            runner.Start(project).Wait();
            return runner;
        }

        public Task Start(object project)
        {
            string file = Path.Combine(Path.GetTempPath(), "rentarel-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file, JsonSerializer.Serialize(project));
            return Task.Run(() => ExitCode = Host.Run(file));
        }

        public void WaitForLog(string text)
        {
            for (int i = 0; i < 600 && !Log.Contains(text); i++)
                Thread.Sleep(50);
            if (!Log.Contains(text))
                throw new TimeoutException("The log never showed \"" + text + "\":\n" + Log);
        }
    }
}
