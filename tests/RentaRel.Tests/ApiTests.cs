/*
 * Each test describes a project as an anonymous object of variables, options, file sets, property
 * sets and action entries, runs it with ProjectRunner, and checks the exit code, the host's
 * variables and the bracketed lines in its log. The actions are the test actions, named in each
 * entry by full type name. The tests expect exit code 0 when every action succeeds and 1 when
 * validation, expansion, a program or a stop ends the run. Only the last test starts a run without
 * waiting for it, so that it can stop the host while an action runs.
 */
using Xunit;

namespace RentaRel.Tests
{
    /// <summary>
    /// The Custom Action API's jobs, run through the stand-in host with the tests' own actions.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Builds one action entry from the action's full type name, its property values and an
        /// alias map. The alias map names properties in messages. It defaults to an empty object,
        /// so every entry carries the key.
        /// </summary>
        private static object Action<T>(object properties, object aliases = null)
        {
            return new { action = typeof(T).FullName, properties, aliases = aliases ?? new { } };
        }

        [Fact]
        public void StandardActionIsValidatedAndExecuted()
        {
            ProjectRunner run = ProjectRunner.Run(new
            {
                variables = new { User = "world" },
                actions = new[] { Action<CopyAction>(new { Source = "Hello %User%", Target = "Out" }) },
            });

            Assert.Equal(0, run.ExitCode);
            // CopyAction expands Source against the project variables: "Hello %User%" with User =
            // world gives "Hello world".
            Assert.Equal("Hello world", run.Host.Variables["Out"]);
        }

        [Theory]
        [InlineData("%Empty%", "Failed to expand Source File : Property value is blank")]
        [InlineData("%Nope%", "Failed to expand Source File : Invalid Expression : Unknown variable Nope")]
        public void ExpandPropertyNamesTheAliasInItsMessages(string source, string message)
        {
            ProjectRunner run = ProjectRunner.Run(new
            {
                variables = new { Empty = "" },
                actions = new[] { Action<CopyAction>(new { Source = source, Target = "Out" }, new { Source = "Source File" }) },
            });

            Assert.Equal(1, run.ExitCode);
            // The alias "Source File" stands for Source in the message. A blank variable and an
            // unknown variable give different reasons after the colon.
            Assert.Contains("[Error] " + message, run.Log);
        }

        [Fact]
        public void ValidationReportsEveryErrorAndStopsTheRun()
        {
            ProjectRunner twoErrors = ProjectRunner.Run(new { actions = new[] { Action<InvalidAction>(new { Errors = "Server,Port" }), Action<CopyAction>(new { Source = "x", Target = "Out" }) } });
            ProjectRunner thrown = ProjectRunner.Run(new { actions = new[] { Action<InvalidAction>(new { Errors = "Server,throw" }) } });
            ProjectRunner required = ProjectRunner.Run(new { actions = new[] { Action<CopyAction>(new { Source = "", Target = "Out" }, new { Source = "Source File" }) } });

            Assert.Equal(1, twoErrors.ExitCode);
            Assert.Contains("[Validation error] [Server] Bad Server", twoErrors.Log);
            Assert.Contains("[Validation error] [Port] Bad Port", twoErrors.Log);
            // Out is absent because InvalidAction's errors ended the run before CopyAction could
            // execute.
            Assert.False(twoErrors.Host.Variables.ContainsKey("Out"));
            // An ActionException thrown from Validate is reported under the name Error.
            Assert.Contains("[Validation error] [Error] Broken settings", thrown.Log);
            // An empty Source fails ValidateNonEmptyProperty, which names the property by its
            // alias.
            Assert.Contains("[Validation error] [Source File] This property is required", required.Log);
        }

        [Fact]
        public void MessageTypesAndPropertyValuesReachTheHostAsTheirKind()
        {
            ProjectRunner run = ProjectRunner.Run(new { actions = new[] { Action<MessagesAction>(new { Value = 0 }) } });

            Assert.Equal(0, run.ExitCode);
            // Each MessageType maps to a host kind, for example mtDetail to Debug. A long value is
            // reported as Variant.
            foreach (string line in new[] { "[Error] an error", "[Warning] a warning", "[Information] some information", "[Success] a success", "[Debug] a detail",
                "[Property] Value = 5 (Integer)", "[Property] Value = 2.5 (Double)", "[Property] Value = True (Boolean)", "[Property] Value = text (String)", "[Property] Value = 7 (Variant)" })
                Assert.Contains(line, run.Log);
        }

        [Fact]
        public void ExecuteProgramActionRunsTheProgramAndJudgesItsExitCode()
        {
            ProjectRunner ok = ProjectRunner.Run(new { actions = new[] { Action<ShellAction>(new { Script = "echo from $0", DelayStdErr = false }) } });
            ProjectRunner failed = ProjectRunner.Run(new { actions = new[] { Action<ShellAction>(new { Script = "exit 3", DelayStdErr = false }) } });

            Assert.Equal(0, ok.ExitCode);
            // Double quoting wraps in double quotes. Single and AutoSingle wrap in single quotes,
            // and AutoDouble leaves a word with no space bare. None adds nothing, and the
            // name-value overload joins the two with = and double-quotes the value.
            Assert.Contains("[Information] Running /bin/sh -c \"echo from $0\" 'single quoted' 'auto single' none plain text --name=\"a b\"", ok.Log);
            // sh takes the first argument after the script as $0, so this line shows what the
            // program received for the single-quoted argument.
            Assert.Contains("[Information] from 'single", ok.Log);
            // The script exits with 3, yet the run's exit code is 1: the non-zero exit fails the
            // action.
            Assert.Equal(1, failed.ExitCode);
        }

        [Theory]
        [InlineData(false, "[Information] early error", "[Information] late output")]
        [InlineData(true, "[Information] late output", "[Information] early error")]
        public void DelayStdErrHoldsErrorOutputUntilTheResult(bool delay, string first, string second)
        {
            ProjectRunner run = ProjectRunner.Run(new { actions = new[] { Action<ShellAction>(new { Script = "echo early error >&2; sleep 0.3; echo late output", DelayStdErr = delay }) } });

            Assert.Equal(0, run.ExitCode);
            // With DelayStdErr set, the stderr line comes after the stdout line printed 0.3 s
            // later. Passing the log as the message shows it when the assertion fails.
            Assert.True(run.Log.IndexOf(first) < run.Log.IndexOf(second), run.Log);
        }

        [Fact]
        public void IteratorGivesEachValueToTheActionsInItsLoop()
        {
            ProjectRunner run = ProjectRunner.Run(new
            {
                variables = new { Joined = ">" },
                actions = new object[]
                {
                    new
                    {
                        // An iterator entry carries its own nested actions and the variable that
                        // receives each value.
                        action = typeof(ListIterator).FullName,
                        variable = "Item",
                        properties = new { Values = "a,b,c" },
                        actions = new[] { Action<CopyAction>(new { Source = "%Joined%%Item%", Target = "Joined" }) },
                    },
                },
            });

            Assert.Equal(0, run.ExitCode);
            // Each pass appends Item to Joined, so ">" becomes ">a", then ">ab", then ">abc".
            Assert.Equal(">abc", run.Host.Variables["Joined"]);
        }

        [Fact]
        public void MailboxActionsExchangeMessages()
        {
            ProjectRunner run = ProjectRunner.Run(new
            {
                actions = new[] { Action<SenderAction>(new { Text = "hi" }), Action<ReceiverAction>(new { Prefix = "got " }) },
            });

            Assert.Equal(0, run.ExitCode);
            // Prefix is read from ReceiverAction's own properties, although SenderAction raised
            // the mail.
            Assert.Equal("got greeting:hi", run.Host.Variables["Received"]);
        }

        [Fact]
        public void ActionReadsOptionsFileSetsAndPropertySets()
        {
            ProjectRunner run = ProjectRunner.Run(new
            {
                options = new[] { new { category = "Build", name = "Defaults", properties = new { Configuration = "Release" } } },
                fileSets = new[] { "Sources", "Docs" },
                propertySets = new[] { new { name = "Win", type = "Release" }, new { name = "Linux", type = "Debug" } },
                actions = new[] { Action<HostDataAction>(new { }) },
            });

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Release", run.Host.Variables["Configuration"]);
            // Two file sets: Sources is found and Nope is not.
            Assert.Equal("2 Sources no Nope", run.Host.Variables["FileSets"]);
            // Two property sets in all, one of type Release, and Win is found by name.
            Assert.Equal("2 1 Win", run.Host.Variables["PropertySets"]);
        }

        [Fact]
        public async System.Threading.Tasks.Task StopAbortsTheRunningAction()
        {
            ProjectRunner run = new ProjectRunner();
            System.Threading.Tasks.Task done = run.Start(new { actions = new[] { Action<WaitAction>(new { }), Action<CopyAction>(new { Source = "x", Target = "Out" }) } });
            // Waiting for WaitAction's message makes Stop land while that action is inside
            // Execute.
            run.WaitForLog("Waiting for a stop");
            run.Host.Stop();

            // WaitAction waits at most 30 s, so the 10 s limit fails the test if Stop doesn't wake
            // it.
            await done.WaitAsync(System.TimeSpan.FromSeconds(10));
            Assert.Equal(1, run.ExitCode);
            // The action after the stopped one never runs.
            Assert.False(run.Host.Variables.ContainsKey("Out"));
        }
    }
}
