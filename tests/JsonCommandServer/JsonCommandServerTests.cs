/*
 * These tests talk to the command server over TCP through CommandClient, using length-prefixed
 * JSON messages. The first class shares one CommandServerRig fixture, which starts the whole
 * program over the shipped settings once for all its tests, so device state such as stage position
 * carries from test to test. The second class starts a bare server for each test over a
 * TestExecutor. The command threads and the test thread coordinate through that executor's
 * ManualResetEventSlim fields. Both classes are in the same non-parallel collection, so only one
 * server listens on the fixed port at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Camera;
using FilterWheel;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Components;
using Newtonsoft.Json.Linq;
using StageXYZ;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The command server (COMSERV) of the program started over the shipped settings, through a TCP client.
    /// </summary>
    [Collection(CommandServerCollection.Name)]
    public class JsonCommandServerTests : IClassFixture<CommandServerRig>
    {
        /// <summary>
        /// This is the same fixture for every test of the class, so each test sets the state it
        /// checks instead of relying on an earlier test.
        /// </summary>
        private readonly CommandServerRig _rig;

        public JsonCommandServerTests(CommandServerRig rig)
        {
            _rig = rig;
        }

        [Fact]
        public void PingAnswersSuccess()
        {
            // Each test opens its own connection and disposes it. The server serves a second
            // client only after the first has left, so a connection that stayed open would block
            // the next test.
            using var client = new CommandClient();

            var response = client.Send("System", "Ping");

            Assert.True((bool)response["Success"]);
            // On success ErrorMessage is present as JSON null, not left out.
            Assert.Equal(JTokenType.Null, response["ErrorMessage"].Type);
        }

        [Fact]
        public void GetDeviceListListsEveryStartedDeviceWithItsType()
        {
            using var client = new CommandClient();

            var response = client.Send("System", "GetDeviceList");

            Assert.True((bool)response["Success"], (string)response["ErrorMessage"]);
            // The names and types are paired by index into strings such as "CAM CameraDevice".
            var listed = response["DeviceNames"].Zip(response["DeviceTypes"], (n, t) => (string)n + " " + (string)t);
            // PHMAN is answered by the server but is not one of the rig's device components, so it
            // is added by hand.
            var expected = _rig.Components.OfType<IDeviceComponent>().Select(c => c.Name + " " + c.Device.GetType().Name)
                               .Append("PHMAN PhotomanipulationDevice");
            // Both sides are sorted, so order does not matter, but missing or duplicate entries
            // still fail the test.
            Assert.Equal(expected.OrderBy(d => d), listed.OrderBy(d => d));
        }

        [Fact]
        public void GetDeviceTypeNamesAnyExecutorsTypeOrAnswersThatItDoesNotExist()
        {
            using var client = new CommandClient();

            Assert.Equal("CameraDevice", (string)client.Send("System", "GetDeviceType", new { QueryDeviceName = "CAM" })["DeviceType"]);
            // Executors that are not devices, such as TimeLapseController, also get a type name.
            Assert.Equal("TimeLapseController",
                         (string)client.Send("System", "GetDeviceType", new { QueryDeviceName = "TimeLapseController" })["DeviceType"]);
            var unknown = client.Send("System", "GetDeviceType", new { QueryDeviceName = "LASER" });
            Assert.False((bool)unknown["Success"]);
            Assert.Equal("Device with name 'LASER' does not exist in the system.", (string)unknown["ErrorMessage"]);
        }

        [Fact]
        public void StageMovesToAStoredPositionThenPositionGetReadsIt()
        {
            using var client = new CommandClient();
            var stage = _rig.Get<StageXYZComponent>("STAGE").Device;

            // "Position 2" comes from the two stage positions the rig writes into the user
            // settings, at 100, 50, 10.
            var move = client.Send("STAGE", "Move", new { Name = "Position 2" });
            var position = client.Send("STAGE", "PositionGet", new { Name = "Position 2" });

            Assert.True((bool)move["Success"], (string)move["ErrorMessage"]);
            // The stage device itself is checked, not only the answer.
            Assert.Equal((100.0, 50.0, 10.0), (stage.CurrentPositionX, stage.CurrentPositionY, stage.CurrentPositionZ));
            Assert.True((bool)position["Success"], (string)position["ErrorMessage"]);
            Assert.Equal((100.0, 50.0, 10.0), ((double)position["PositionX"], (double)position["PositionY"], (double)position["PositionZ"]));
        }

        [Fact]
        public void FilterWheelMovesToANamedFilter()
        {
            using var client = new CommandClient();

            var move = client.Send("EMFW", "Move", new { FilterName = "600/50" });

            Assert.True((bool)move["Success"], (string)move["ErrorMessage"]);
            Assert.Equal("600/50", _rig.Get<FilterWheelComponent>("EMFW").Device.CurrentFilter);
        }

        [Fact]
        public void CameraImageGetAnswersThePixelsOfATimeLapseControllerSnap()
        {
            using var client = new CommandClient();

            var snap = client.Send("TimeLapseController", "Snap");
            // This crops an 8 × 2 region at left 10, top 20 from the image the Snap left in the
            // camera buffer.
            var image = client.Send("CAM", "ImageGet", new { Left = 10, Top = 20, Width = 8, Height = 2 });

            Assert.True((bool)snap["Success"], (string)snap["ErrorMessage"]);
            Assert.True((bool)image["Success"], (string)image["ErrorMessage"]);
            Assert.Equal((8, 2), ((int)image["Width"], (int)image["Height"]));
            var pixels = Convert.FromBase64String((string)image["ImageData"]);
            var buffer = _rig.Get<CameraComponent>("CAM").Device.Buffer;
            // The pixels arrive base64 encoded. For example, at 2 bytes per pixel the 8 × 2 crop
            // is 32 bytes.
            Assert.Equal(8 * 2 * buffer.Metadata.ImageSize.BytesPerPixel, pixels.Length);
        }

        [Fact]
        public void SaveAllSettingsWritesEveryComponentsSettingsIntoTheDirectory()
        {
            using var client = new CommandClient();
            var directory = Path.Combine(_rig.SettingsDirectory, "Saved");
            Directory.CreateDirectory(directory);

            var response = client.Send("System", "SaveAllSettings", new { Directory = directory });

            Assert.True((bool)response["Success"], (string)response["ErrorMessage"]);
            // The user settings of every component, as the program keeps them in the user folder.
            Assert.Superset(Directory.GetFiles(_rig.UserDirectory, "*.json").Select(Path.GetFileName).ToHashSet(),
                            Directory.GetFiles(directory).Select(Path.GetFileName).ToHashSet());
        }

        [Fact]
        public void FaultyMessagesAreAnsweredWithAnErrorOnTheSameConnection()
        {
            using var client = new CommandClient();

            AssertError("JSON representation of command is not valid or required fields 'ComponentName' or 'CommandName' do not exist.",
                        client.Send("not json"));
            AssertError("JSON representation of command is not valid or required fields 'ComponentName' or 'CommandName' do not exist.",
                        client.Send(@"{ ""ComponentName"": ""System"" }"));
            AssertError("Component with name 'LASER' does not exit in the system.", client.Send("LASER", "Ping"));
            AssertError("Command with name 'Fly' does not exit in the system.", client.Send("System", "Fly"));
            // A missing field of a known command gets a different prefix, followed by a detail
            // that names the field.
            var missingField = client.Send("System", "GetDeviceType");
            Assert.False((bool)missingField["Success"]);
            Assert.StartsWith("JSON representation of command is not valid: ", (string)missingField["ErrorMessage"]);
            Assert.Contains("QueryDeviceName", (string)missingField["ErrorMessage"]);

            // After five faulty messages the same connection still answers a Ping.
            Assert.True((bool)client.Send("System", "Ping")["Success"]);
        }

        [Fact]
        public void ASecondClientIsServedAfterTheFirstLeaves()
        {
            // No using here, because this client is disposed in the middle of the test to let the
            // second one through.
            var first = new CommandClient();
            Assert.True((bool)first.Send("System", "Ping")["Success"]);
            using var second = new CommandClient();
            // Write rather than Send, because Send would block reading an answer that cannot come
            // yet.
            second.Write(@"{ ""ComponentName"": ""System"", ""CommandName"": ""Ping"" }");
            Thread.Sleep(300);
            // After 300 ms no answer bytes have arrived, so the message waits while the first
            // client is connected.
            Assert.Equal(0, second.Available);

            first.Dispose();

            // Once the first client leaves, the waiting message is answered.
            Assert.True((bool)second.Read()["Success"]);
        }

        private static void AssertError(string expected, JObject response)
        {
            Assert.False((bool)response["Success"]);
            Assert.Equal(expected, (string)response["ErrorMessage"]);
        }
    }

    /// <summary>
    /// The command server over an executor whose commands fail, wait for their cancellation or hold until
    /// released: a failing command or a client that leaves mid-command ends neither the server nor the program.
    /// </summary>
    [Collection(CommandServerCollection.Name)]
    public class CommandServerFaultTests
    {
        [Fact]
        public void AFailingCommandIsAnsweredWithItsErrorOnTheSameConnection()
        {
            var executor = new TestExecutor();
            // Disposing the server at the end of the test frees the port for the next server.
            using var server = Start(executor);
            using var client = new CommandClient();

            var response = client.Send("Test", "Fail");

            Assert.False((bool)response["Success"]);
            // The answer is "Command '" + name + "' failed. " followed by the exception's message.
            Assert.Equal("Command 'Fail' failed. The device does not answer.", (string)response["ErrorMessage"]);
            // The connection survives the failure and serves the same command again.
            Assert.False((bool)client.Send("Test", "Fail")["Success"]);
        }

        [Fact]
        public void AClientThatLeavesDuringACommandOrBeforeItsAnswerResetsTheExecutorAndTheNextIsServed()
        {
            var executor = new TestExecutor();
            using var server = Start(executor);

            // The client closes while the command waits, and the command ends its cancellation by throwing.
            var leaving = new CommandClient();
            // Only written, not read, because the test leaves before any answer.
            leaving.Write(@"{ ""ComponentName"": ""Test"", ""CommandName"": ""Wait"" }");
            Assert.True(executor.Started.Wait(5000));
            // Closing the connection while Wait blocks on its token must cancel that token. Wait
            // then throws, and the server calls ResetExecutor, which sets Resets.
            leaving.Dispose();
            Assert.True(executor.Resets.Wait(5000));

            // The client resets the connection before the answer is sent.
            executor.Started.Reset();
            // Manual-reset events stay set, so both are cleared before the second case can wait on
            // them again.
            executor.Resets.Reset();
            var resetting = new CommandClient();
            // Hold ignores its token and returns only when Release is set or after 5 s.
            resetting.Write(@"{ ""ComponentName"": ""Test"", ""CommandName"": ""Hold"" }");
            Assert.True(executor.Started.Wait(5000));
            // This sends a reset instead of closing the connection.
            resetting.Reset();
            // The short pause gives the reset time to reach the server before Hold returns, so the
            // answer is sent to a connection that is already gone.
            Thread.Sleep(50);
            executor.Release.Set();
            // The executor is reset in this case too.
            Assert.True(executor.Resets.Wait(5000));

            using var next = new CommandClient();
            // A third client is served normally, so the server kept running.
            Assert.Equal("Command 'Fail' failed. The device does not answer.", (string)next.Send("Test", "Fail")["ErrorMessage"]);
        }

        private static JsonCommandServer.Services.JsonCommandServer Start(TestExecutor executor)
        {
            var server = new JsonCommandServer.Services.JsonCommandServer(
                new ReadOnlyDictionary<string, ICommandExecutor>(new Dictionary<string, ICommandExecutor> { ["Test"] = executor }));
            server.Start();
            return server;
        }

        private sealed class TestExecutor : BaseCommandExecutor
        {
            /// <summary>
            /// Set by Wait and Hold once they run, so the test knows the command is in progress
            /// before it drops the client.
            /// </summary>
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            /// <summary>
            /// Frees a blocked Hold.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            /// <summary>
            /// Set each time the server calls ResetExecutor.
            /// </summary>
            public readonly ManualResetEventSlim Resets = new ManualResetEventSlim();

            public override ReadOnlyCollection<Type> CommandsType =>
                new List<Type> { typeof(FailCommand), typeof(WaitCommand), typeof(HoldCommand) }.AsReadOnly();

            public override void ResetExecutor() => Resets.Set();
        }

        private sealed class FailCommand : BaseCommand<TestExecutor>
        {
            public override IResponse Apply(TestExecutor source, CancellationToken ct) =>
                throw new InvalidOperationException("The device does not answer.");
        }

        private sealed class WaitCommand : BaseCommand<TestExecutor>
        {
            public override IResponse Apply(TestExecutor source, CancellationToken ct)
            {
                source.Started.Set();
                // Returns when the token is cancelled or after 5 s. ThrowIfCancellationRequested
                // throws only in the first case; otherwise Wait answers normally.
                ct.WaitHandle.WaitOne(5000);
                ct.ThrowIfCancellationRequested();
                return new BaseResponse();
            }
        }

        private sealed class HoldCommand : BaseCommand<TestExecutor>
        {
            public override IResponse Apply(TestExecutor source, CancellationToken ct)
            {
                source.Started.Set();
                // The token is never checked, so a client that leaves cannot end this command
                // early.
                source.Release.Wait(5000);
                return new BaseResponse();
            }
        }
    }
}
