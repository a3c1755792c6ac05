using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The tests share one ApplicationData folder and the process-wide CommonVars, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeTix.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// ApplicationData ($XDG_CONFIG_HOME here) points into a temp folder before any code reads it.
        /// The pipelines the tests start never stop, so the thread pool gets room for them.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("pribetix-appdata-").FullName);
            ThreadPool.SetMinThreads(64, 64);
        }
    }
}
