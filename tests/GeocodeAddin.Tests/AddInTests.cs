/*
 * Loads the add-in into a host that already has one table open, and checks what loading adds and
 * unloading removes: the init and unload events, the table list and the single command.
 */
using System.Linq;
using GeocodeAddin.Model;
using MapInfo.Types;
using Xunit;

namespace GeocodeAddin.Tests
{
    public class AddInTests
    {
        [Fact]
        public void HostLoadsAndUnloadsTheAddIn()
        {
            using (var session = new HostSession())
            {
                session.Open("customers", HostSession.Customers);
                // This counts the events logged so far, so the Single check below sees only what
                // Load logged and not what opening the table logged.
                var logged = MapInfoProAddInBase.LoggedEvents.Count;

                session.Load();

                Assert.Equal(Constants.MiSGcInitEvent, MapInfoProAddInBase.LoggedEvents.Skip(logged).Single().Key);
                Assert.Equal(new[] { "customers" }, MiTableListManager.Instance.TableList.Select(t => t.Alias));
                Assert.Equal(Properties.Resources.Title, session.Host.Commands.Single().Key);

                session.Unload();

                Assert.Equal(Constants.MiSGcUnloadEvent, MapInfoProAddInBase.LoggedEvents.Last().Key);
                Assert.Empty(MiTableListManager.Instance.TableList);
            }
        }
    }
}
