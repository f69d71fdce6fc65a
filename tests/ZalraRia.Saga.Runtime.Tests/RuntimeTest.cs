using System;
using System.IO;
using GameHost;
using Xunit;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>Harmony patches and the plug-ins' state are process-wide: runtime tests run one at a time.</summary>
    [CollectionDefinition("Runtime", DisableParallelization = true)]
    public sealed class RuntimeCollection { }

    /// <summary>
    /// Each test starts the plug-ins through the GameHost, in a fresh config folder, with the
    /// console's output kept in Output and the engine's random numbers seeded; Dispose stops them.
    /// </summary>
    [Collection("Runtime")]
    public abstract class RuntimeTest : IDisposable
    {
        readonly TextWriter console = System.Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "saga-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Host Host = new Host();
        readonly string failures = NativeSaga.Describe()[5];

        protected RuntimeTest()
        {
            UnityEngine.Random.InitState(1);
            System.Console.SetOut(Output);
            Host.Start(ConfigPath);
            Host.Frame();
        }

        public void Dispose()
        {
            Host.Stop();
            System.Console.SetOut(console);
            Directory.Delete(ConfigPath, true);
            // The count is process-wide and a start must show 0 (StartTests): no test adds to it.
            Assert.Equal(failures, NativeSaga.Describe()[5]);
        }
    }
}
