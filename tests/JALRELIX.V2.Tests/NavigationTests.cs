/*
 * Checks that a module button follows the shared UpdateStateService: starting an update disables
 * it and raises exactly one IsEnabled change, and ending it enables it again with a second change.
 * EndUpdate sits in finally because the service is a single shared instance and would otherwise
 * stay in the updating state.
 */
using System.Collections.Generic;
using JALRELIX.V2.Services;
using JALRELIX.V2.ViewModels;
using Xunit;

namespace JALRELIX.V2.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void ModuleButtonsAreDisabledWhileAFirmwareUpdateRuns()
        {
            ModuleButtonItem button = new ModuleButtonItem();
            List<string> changes = new List<string>();
            button.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            UpdateStateService.Instance.StartUpdate();
            try
            {
                Assert.False(button.IsEnabled);
                Assert.Equal(new[] { nameof(ModuleButtonItem.IsEnabled) }, changes);
            }
            finally
            {
                UpdateStateService.Instance.EndUpdate();
            }

            Assert.True(button.IsEnabled);
            Assert.Equal(2, changes.Count);
        }
    }
}
