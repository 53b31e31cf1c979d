namespace ConnectionExpert.Server.Components.RemoteIoServer
{
  using System.Threading;
  using System;
  using ConnectionExpert.Native;

  internal class RemoteIoServerStateManagement
  {
    public static bool GetRemoteIoServerRunningState()
    {
      bool running = false;

      int retryMax = 3;
      // the client and/or server code might be handling this event at the same time, so opening it may fail temporarily
      int iteration = 0;
      while (iteration++ < retryMax)
      {
        try
        {
          using (EventWaitHandle serverRunningEvent = EventWaitHandle.OpenExisting("Global\\__Keysight_IOLibs_LanServer_20040914_running"))
          {
            running = serverRunningEvent.WaitOne(1000);
          }
        }
        catch (Exception e)
        {
          var message = $"Unable to open handle to RemoteIoServerServerRunningEvent: {e.ToString()}";
          Thread.Sleep(500); // sleep 1/2 second before trying again                    
          continue;
        }
        // if we got here, we did not get an exception and did not hit the continue in the catch block.
        // so break out of the while loop and return
        break;
      }
      return running;
    }

    public static void SetRemoteIoServerRunningState(bool value)
    {
      bool isRunning = GetRemoteIoServerRunningState();
      if (value != isRunning)
      {
        if (value)
        {
          StartRemoteIoServer();
        }
        else
        {
          StopRemoteIoServer();
        }
      }
    }

    private static void StartRemoteIoServer()
    {
      // Do not wait on the handle, it is not inheritable by child processes
      IoServiceController.CustomCommand(IoServiceController.Command.StartRemoteIoMessages);
    }

    private static void StopRemoteIoServer()
    {
      // Do not wait on the handle, it is not inheritable by child processes
      IoServiceController.CustomCommand(IoServiceController.Command.StopRemoteIoMessages);
    }
  }
}
