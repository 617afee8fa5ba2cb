using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ConfigureWarmup.Tests
{
    public class ProgramTests
    {
        // the sample on a free port, for the IIS stand-in to serve
        private static string OnFreePort(string config)
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once, and only the
            // number is kept for the rewritten "*:8080:" binding.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return config.Replace("*:8080:", String.Format("*:{0}:", port));
        }

        private static int Count(string text, string part)
        {
            // Split leaves one more piece than there are matches, so "a,b,a" split on "a" gives
            // three pieces and a count of 2.
            return text.Split(part).Length - 1;
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            using (var sample = new Sample())
            {
                var (code, output) = sample.Run();
                Assert.Equal(1, code);
                // With no arguments the program prints its usage and exits with 1, not the failure
                // code 2.
                Assert.Contains("/save:false|true", output);
            }
        }

        [Fact]
        public void ConfiguresWholeSiteAndSavesOnlyWithSave()
        {
            using (var sample = new Sample())
            {
                var original = sample.Config;
                var (code, output) = sample.Run("Default Web Site", "/install:false");
                Assert.Equal(0, code);
                // /install:false turns the missing module into a message instead of the failure
                // that ErrorsFailWithExitCode2 expects.
                Assert.Contains("Application Initialization module missing, continuing because /install:false", output);
                Assert.Contains("application pool:AppPool state is Stopped", output);
                Assert.Contains("Set application pool:DefaultAppPool StartMode=AlwaysRunning.", output);
                Assert.Contains("Set application:/app applicationInitialization.doAppInitAfterRestart=true.", output);
                Assert.Contains("DID NOT SAVE CHANGES!", output);
                // The "Set ..." lines only report changes; without /save:true the file stays byte
                // for byte the same.
                Assert.Equal(original, sample.Config);
                // every run writes its log in the working folder
                var log = Directory.GetFiles(sample.Folder, "ConfigureWarmup.*.log").Single();
                Assert.Contains("Set application:/app preloadEnabled=true.", File.ReadAllText(log));

                (code, output) = sample.Run("Default Web Site", "/install:false", "/save:true");
                Assert.Contains("SAVED CHANGES!", output);
                foreach (var setting in new[] { "startMode=\"AlwaysRunning\"", "idleTimeout=\"00:00:00\"", "preloadEnabled=\"true\"", "skipManagedModules=\"false\" doAppInitAfterRestart=\"true\"" })
                {
                    // Each setting appears twice: once for each of the two pools (DefaultAppPool,
                    // AppPool) or the two applications (/, /app) named in the output above.
                    Assert.Equal(2, Count(sample.Config, setting));
                }

                (code, output) = sample.Run("Default Web Site", "/install:false", "/save:true");
                // A third identical run shows that saved settings are recognised, so nothing is
                // rewritten.
                Assert.Contains("NO CHANGES TO MAKE", output);
            }
        }

        [Fact]
        public void WarmupUrlsAddToOneApplicationOrReplaceWithClear()
        {
            using (var sample = new Sample())
            {
                // Naming "site/app" limits the run to that one application, so / and its pool are
                // left alone.
                var (code, output) = sample.Run("Default Web Site/app", "/install:false", "/save:true", "/warmupUrls:/app/warmup");
                Assert.Equal(0, code);
                Assert.Contains("Skipped application: / because it's not in the explicit applications list", output);
                Assert.DoesNotContain("DefaultAppPool", output);
                Assert.Contains("Added application:/app applicationInitialization initializationPage:/app/warmup.", output);
                // pages are relative to their application
                Assert.Contains("<add initializationPage=\"/warmup\" />", sample.Config);

                (code, output) = sample.Run("Default Web Site/app", "/install:false", "/save:true", "/warmupUrls:/app/warmup");
                // Repeating the same page is not added a second time.
                Assert.Contains("NO CHANGES TO MAKE", output);

                (code, output) = sample.Run("Default Web Site/app", "/install:false", "/save:true", "/warmupUrls:clear,/app/ready");
                Assert.Contains("Added application:/app applicationInitialization initializationPage:/app/ready.", output);
                Assert.Contains("Removed application:/app applicationInitialization initializationPage:/app/warmup.", output);
                // The "clear" entry drops the earlier /warmup page, so only /ready remains.
                Assert.Equal(1, Count(sample.Config, "initializationPage="));
            }
        }

        [Fact]
        public void ErrorsFailWithExitCode2()
        {
            using (var sample = new Sample())
            {
                var (code, output) = sample.Run("Nope", "/install:false");
                Assert.Equal(2, code);
                Assert.Contains("Failed: Website not found: Nope", output);

                (code, output) = sample.Run("Default Web Site");
                Assert.Equal(2, code);
                Assert.Contains("Failed: Server is missing the Application Initialization module.", output);
            }
        }

        [Theory]
        [InlineData("true")]
        [InlineData("reinstall")]
        public void InstallRunsDismAndGoesOn(string install)
        {
            using (var sample = new Sample())
            {
                var (code, output) = sample.Run("Default Web Site", "/install:" + install);
                Assert.Equal(0, code);
                Assert.Contains("Installed feature: IIS-ApplicationInit successfully.", output);
                // The module entry is in the file even though the run does not save, so the
                // install step writes the config apart from /save.
                Assert.Contains("<add name=\"ApplicationInitializationModule\"", sample.Config);
                Assert.Contains("DID NOT SAVE CHANGES!", output);
            }
        }

        [Fact]
        public void PoolWarningsGoOnUnlessStrictAndOverlappingRotationAborts()
        {
            // DefaultAppPool gets overlapping rotation turned off; AppPool gets autoStart off and
            // a Suspend idle action.
            using (var sample = new Sample(s => s
                .Replace("<add name=\"DefaultAppPool\" />", "<add name=\"DefaultAppPool\"><recycling disallowOverlappingRotation=\"true\" /></add>")
                .Replace("<add name=\"AppPool\" />", "<add name=\"AppPool\" autoStart=\"false\"><processModel idleTimeoutAction=\"Suspend\" /></add>")))
            {
                var (code, output) = sample.Run("Default Web Site/app", "/install:false");
                Assert.Equal(0, code);
                Assert.Contains("Warning: application pool:AppPool AutoStart=False.", output);
                Assert.Contains("Application pool:AppPool processModel.idleTimeoutAction=Suspend.", output);
                // With idleTimeoutAction=Suspend, the idle timeout is left as it is and not set to
                // zero.
                Assert.DoesNotContain("idleTimeout=00:00:00", output);

                (code, output) = sample.Run("Default Web Site/app", "/install:false", "/strict:true");
                // /strict:true turns the AppPool warnings above into a failure.
                Assert.Equal(2, code);

                (code, output) = sample.Run("Default Web Site", "/install:false");
                Assert.Equal(2, code);
                // The whole site includes DefaultAppPool, and its overlapping-rotation warning
                // fails the run even without /strict.
                Assert.Contains("Failed: Warning: application pool:DefaultAppPool DisallowOverlappingRotation=true.", output);
            }
        }

        [Fact]
        public void TurnOffConfigChangeSetsAndClearsDisallowRotationOnConfigChange()
        {
            using (var sample = new Sample())
            {
                var (code, output) = sample.Run("Default Web Site", "/install:false", "/save:true", "/turnOffConfigChangeDangerous:true");
                Assert.Equal(0, code);
                Assert.Contains("Set application pool:AppPool recycling.disallowRotationOnConfigChange=true.", output);
                Assert.Equal(2, Count(sample.Config, "disallowRotationOnConfigChange=\"true\""));

                (code, output) = sample.Run("Default Web Site", "/install:false", "/save:true", "/turnOffConfigChangeDangerous:false");
                // Running with false writes "false" on both pools instead of removing the
                // attribute.
                Assert.Equal(2, Count(sample.Config, "disallowRotationOnConfigChange=\"false\""));
            }
        }

        [Fact]
        public void DebugWaitsForEnter()
        {
            using (var sample = new Sample())
            using (var p = sample.Start("ConfigureWarmup", "Nope", "/debug"))
            {
                // Start, unlike Run, keeps stdin open, so the program still waits after two
                // seconds; the empty line sent next is the Enter it waits for.
                Assert.False(p.WaitForExit(2000));
                p.StandardInput.WriteLine();
                Assert.Contains("Attach a debugger to the process, and press Enter to continue", p.StandardOutput.ReadToEnd());
                p.WaitForExit();
                // After Enter the run goes on and fails on the unknown site "Nope".
                Assert.Equal(2, p.ExitCode);
            }
        }
    
        [Fact]
        public void TestWarmupRecyclesAndGradesEachApplication()
        {
            using (var sample = new Sample(OnFreePort))
            {
                sample.StartIis();
                var (code, output) = sample.Run("Default Web Site", "/testWarmup");
                Assert.Equal(0, code);
                // The newline right after "/" shows that the root application's only url is "/".
                Assert.Contains("Testing application: /, with urls: /" + Environment.NewLine, output);
                Assert.Contains("Recycled application pool: AppPool", output);
                Assert.Contains("RESULT for application: /APP", output);
                // One grade for each of the two applications.
                Assert.Equal(2, Count(output, "GRADE: "));

                (code, output) = sample.Run("Default Web Site/app", "/testWarmup:/app/health");
                Assert.Contains("Testing application: /app, with urls: /app/health", output);
                Assert.Equal(1, Count(output, "GRADE: "));
            }
        }

        [Fact]
        public void TestWarmupFailsForAPoolThatIsNotStarted()
        {
            using (var sample = new Sample(s => OnFreePort(s).Replace("<add name=\"AppPool\" />", "<add name=\"AppPool\" autoStart=\"false\" />")))
            {
                sample.StartIis();
                var (code, output) = sample.Run("Default Web Site/app", "/testWarmup");
                // A failed warmup test is reported in the output, but the exit code stays 0.
                Assert.Equal(0, code);
                Assert.Contains("WARMUP TEST FAILED failed for application:/app.", output);
                // The pool with autoStart=false is not started, so its request gets 503 Service
                // Unavailable.
                Assert.Contains("ProtocolError - ServiceUnavailable", output);
            }
        }
    }
}
