/*
 * Checks how MainWindowViewModel derives IsBlasterConnected from Stage, and which change
 * notifications setting Stage raises.
 */
using System.Collections.Generic;
using Updater.Presentation.ViewModels;
using Xunit;

namespace Updater.Tests
{
    public class MainWindowViewModelTests
    {
        [Theory]
        [InlineData(UpdateStage.WaitForBlasterConnection, false)]
        [InlineData(UpdateStage.ConnectBlaster, true)]
        [InlineData(UpdateStage.SelectFirmware, true)]
        [InlineData(UpdateStage.FirmwareUpload, true)]
        [InlineData(UpdateStage.Done, true)]
        [InlineData(UpdateStage.Error, false)]
        public void BlasterIsConnectedFromConnectThroughDone(UpdateStage stage, bool connected)
        {
            // Only the two stages outside the run from ConnectBlaster through Done read as not
            // connected: waiting for a board, and error.
            Assert.Equal(connected, new MainWindowViewModel { Stage = stage }.IsBlasterConnected);
        }

        [Fact]
        public void StageChangeIsAnnouncedOnlyWhenTheValueMoves()
        {
            var model = new MainWindowViewModel();
            var changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.Stage = UpdateStage.Done;
            // The first assignment must differ from the default Stage; it announces Stage and then
            // the derived IsBlasterConnected, in that order.
            Assert.Equal(new[] { "Stage", "IsBlasterConnected" }, changed);

            changed.Clear();
            // Assigning the value it already holds raises nothing at all.
            model.Stage = UpdateStage.Done;
            Assert.Empty(changed);
        }
    }
}
