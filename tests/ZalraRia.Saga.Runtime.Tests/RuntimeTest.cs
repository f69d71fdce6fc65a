using System;
using System.IO;
using GameHost;
using Xunit;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>Harmony patches and the plug-ins' state are process-wide: runtime tests run one at a time.</summary>
    [CollectionDefinition("Runtime", DisableParallelization = true)]
    public sealed class RuntimeCollection { }

    /// <summary>
    /// Each test starts the plug-ins through the GameHost, in a fresh config folder, with the
    /// console's output kept in Output; Dispose stops them.
    /// </summary>
    [Collection("Runtime")]
    public abstract class RuntimeTest : IDisposable
    {
        readonly TextWriter console = System.Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "saga-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Host Host = new Host();

        protected RuntimeTest()
        {
            System.Console.SetOut(Output);
            Host.Start(ConfigPath);
            Host.Frame();
        }

        public void Dispose()
        {
            Host.Stop();
            System.Console.SetOut(console);
            Directory.Delete(ConfigPath, true);
        }
    }
}
