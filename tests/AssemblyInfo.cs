using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The program keeps static state (settings, licence, stand-in devices): tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Norneto.Tests.OneUiThread", "Norneto.Tests")]

namespace Norneto.Tests
{
    /// <summary>
    /// Runs all tests on one thread, as the program keeps its windows on one UI thread: under Mono a
    /// window (the notice window, the quick menu) is served by the thread that made it, and xunit would
    /// otherwise go on on any pool thread after a step that finished asynchronously.
    /// </summary>
    public class OneUiThread : XunitTestFramework
    {
        public OneUiThread(IMessageSink sink) : base(sink) { }

        protected override ITestFrameworkExecutor CreateExecutor(AssemblyName assembly)
        {
            return new Executor(assembly, SourceInformationProvider, DiagnosticMessageSink);
        }

        class Executor : XunitTestFrameworkExecutor
        {
            public Executor(AssemblyName assembly, ISourceInformationProvider source, IMessageSink sink) : base(assembly, source, sink) { }

            protected override void RunTestCases(IEnumerable<IXunitTestCase> testCases, IMessageSink sink, ITestFrameworkExecutionOptions options)
            {
                new Thread(() =>
                {
                    var loop = new Loop();
                    SynchronizationContext.SetSynchronizationContext(loop);
                    // Mono's WinForms context posts through one control, made on the thread that first
                    // uses the context: here, not on a helper thread that a test starts and ends.
                    new WindowsFormsSynchronizationContext();
                    using (var runner = new XunitTestAssemblyRunner(TestAssembly, testCases, DiagnosticMessageSink, sink, options))
                        loop.RunUntil(runner.RunAsync());
                }) { Name = "UI" }.Start();
            }
        }

        /// <summary>Runs what is posted to it on its thread, and the window messages in between.</summary>
        sealed class Loop : SynchronizationContext
        {
            readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> posted = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) { posted.Add(new KeyValuePair<SendOrPostCallback, object>(d, state)); }

            public void RunUntil(Task task)
            {
                while (!task.IsCompleted)
                {
                    KeyValuePair<SendOrPostCallback, object> p;
                    if (posted.TryTake(out p, 10)) p.Key(p.Value);
                    else Application.DoEvents();
                }
            }
        }
    }
}
