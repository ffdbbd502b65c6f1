using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Updater.Presentation.Commands;
using Updater.Presentation.ViewModels;
using Updater.Services;
using Updater.Services.Commands;
using Updater.Stubs;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The jobs as MainWindow runs them, against the board stand-in at /dev/ttyUSB0; the tests of
    /// one class run one at a time, so they don't share the port. Run under stubs/serial-sandbox.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        /// <summary>
        /// This bounds each awaited state and also the cancel in Dispose.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

        // Several chunks, the last one short, and past 4096 bytes so that a progress above 0 comes
        // before the end.
        private static readonly byte[] Firmware = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

        private readonly UpdateService _service = new UpdateService();
        private readonly BlockingCollection<UpdateState> _states = new BlockingCollection<UpdateState>();
        private readonly ConcurrentQueue<int> _progress = new ConcurrentQueue<int>();
        /// <summary>
        /// Stays null in tests that plug no board in, or whose only board is unplugged by the test
        /// itself.
        /// </summary>
        private Blaster _blaster;

        public UpdateServiceTests()
        {
            _service.State += _states.Add;
            _service.Progress += _progress.Enqueue;
        }

        /// <summary>
        /// Takes states one by one in order, failing on a timeout or a mismatch; states after the
        /// expected ones aren't checked.
        /// </summary>
        private void ExpectStates(params UpdateState[] expected)
        {
            foreach (var state in expected)
            {
                Assert.True(_states.TryTake(out var next, Bound), $"no {state} in time");
                Assert.Equal(state, next);
            }
        }

        [Fact]
        public void UpdateUploadsTheWholeImageAndReboots()
        {
            // The board is plugged in before the update starts, so Connect can find it at once.
            _blaster = new Blaster();
            // A second pick before the upload begins replaces the first.
            _service.SetFirmware(new MemoryStream(new byte[300]));
            _service.SetFirmware(new MemoryStream(Firmware));
            _service.StartUpdate();

            ExpectStates(UpdateState.Connect, UpdateState.Connected, UpdateState.Update, UpdateState.Reboot, UpdateState.Done);
            Assert.Equal(100, _progress.Last());
            // The image must match exactly, so none of the 300-byte first pick reached the board
            // and nothing past 5000 bytes was written.
            Assert.Equal(Firmware, _blaster.Image);
            Assert.True(_blaster.Rebooted);
        }

        [Fact]
        public void BlasterAttachedLaterIsFound()
        {
            // With no board present, the service stays in Connect; the sleep makes the board
            // appear well after the search began.
            _service.StartUpdate();
            ExpectStates(UpdateState.Connect);
            Thread.Sleep(1500);

            _blaster = new Blaster();
            ExpectStates(UpdateState.Connected);
        }

        [Fact]
        public void UnpluggedUploadEndsInErrorAndRetryUpdatesAgain()
        {
            var unplugged = new Blaster();
            // Declared null first so that the lambda can refer to itself and unsubscribe; it fires
            // once, on the first progress above 0.
            Action<int> unplug = null;
            unplug = value =>
            {
                if (value > 0)
                {
                    _service.Progress -= unplug;
                    unplugged.Dispose();
                }
            };
            _service.Progress += unplug;
            _service.StartUpdate();
            // The firmware is picked here only after StartUpdate, and the service still goes on to
            // Update.
            _service.SetFirmware(new MemoryStream(Firmware));
            ExpectStates(UpdateState.Connect, UpdateState.Connected, UpdateState.Update, UpdateState.Error);

            // The new board comes up at the same port before the retry; a fresh Blaster starts
            // with an empty image, so the later equality means every chunk was sent to it again.
            _blaster = new Blaster();
            var model = new MainWindowViewModel { Stage = UpdateStage.Error };
            new RetryCommand(model, _service).Execute(null);
            // Retry moves the view back to waiting for a board, and the service starts over from
            // Connect.
            Assert.Equal(UpdateStage.WaitForBlasterConnection, model.Stage);
            _service.SetFirmware(new MemoryStream(Firmware));

            ExpectStates(UpdateState.Connect, UpdateState.Connected, UpdateState.Update, UpdateState.Reboot, UpdateState.Done);
            Assert.Equal(Firmware, _blaster.Image);
        }

        [Fact]
        public async Task PortWithNoBlasterIsNotVerified()
        {
            // With no device at that path, verification gives false rather than throwing.
            Assert.False(await new CommandVerifyPort("/dev/ttyNOBLASTER").Execute(CancellationToken.None));
        }

        [Fact]
        public void CancelWhileWaitingForABlasterReturnsPromptly()
        {
            _service.StartUpdate();
            ExpectStates(UpdateState.Connect);

            // Cancel runs on another task, so a Cancel that blocked while waiting for a device
            // fails the test after 5 seconds instead of hanging it.
            Assert.True(Task.Run(_service.Cancel).Wait(TimeSpan.FromSeconds(5)));
        }

        public void Dispose()
        {
            // The result of the wait is ignored; the board is unplugged after the cancel, whether
            // or not the cancel finished.
            Task.Run(_service.Cancel).Wait(Bound);
            _blaster?.Dispose();
        }
    }
}
