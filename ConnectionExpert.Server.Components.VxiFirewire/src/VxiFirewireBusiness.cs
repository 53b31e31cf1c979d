/*
 * Carries out the chassis locate by opening a SICL session to the given id and sending a fixed
 * command to it repeatedly on a background task. The caller gets its answer as soon as the task
 * starts, not when the sends finish.
 */
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    internal class VxiFirewireBusiness : IVxiFirewireBusiness
    {
        private IIORemoteClientFactory IoRemoteClientFactory { get; set; }

        public VxiFirewireBusiness(IIORemoteClientFactory ioRemoteClientFactory)
        {
            IoRemoteClientFactory = ioRemoteClientFactory;
        }
        public bool LocateChassis(string siclId, CancellationToken cancellationToken)
        {

            // An empty id or a missing client factory returns false without starting anything.
            if (string.IsNullOrEmpty(siclId))
            {
                return false;

            }

            if (IoRemoteClientFactory == null)
            {
                return false;

            }
            // Passing the token means that a cancellation before the task runs keeps its body from
            // running.
            Task locateTask = new Task(() =>
            {
                try
                {
                    var sicl = IoRemoteClientFactory.GetRemoteKeysightVisaClient();
                    if (sicl == null)
                    {
                        return;
                    }

                    var iid = sicl.SiclOpen(siclId);
                    // An open that returns 0 ends the task without sending anything.
                    if (iid == 0)
                    {
                        return;
                    }

                    // Set the timeout
                    sicl.SiclItimeout(iid, 2000);

                    // Send the locate command repeatedly
                    var retVals = new int[2];
                    retVals[0] = 0xffff;
                    retVals[1] = unchecked((int)0xf0000400);
                    // Up to 15 sends, 150 ms apart, take about 2.25 s in all. A nonzero return or
                    // a cancellation stops the loop early.
                    for (var i = 0; i < 15; i++)
                    {
                        if (0 != sicl.SiclIcmd(iid, 0x70005, ref retVals))
                        {
                            break;
                        }
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        Thread.Sleep(150);
                    }

                    sicl.SiclClose(iid);

                    // Hands the client back to the factory after the session is closed.
                    IoRemoteClientFactory.UngetRemoteClient(sicl);
                }
                catch
                {
                }
            }, cancellationToken);

            locateTask.Start();
            // Returns true as soon as the task is started, whatever the locate later does. Errors
            // inside the task are caught and dropped.
            return true;
        }
    }
}
