/*
 * Polls a named pipe every POLLING_PERIOD milliseconds to learn the sync state of a folder, and
 * raises DropboxStatusChanged only when that state differs from the last one reported. Start
 * stores the folder and enables the timer. Each tick runs GetDropboxStatus under a monitor lock on
 * the timer; it builds a request buffer, calls the pipe through CallNamedPipe and maps the reply's
 * status byte to a DropboxStatus. Status and previousStatus carry state from one tick to the next.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

namespace PerceelManager2009.Classes
{
  public class Dropbox
  {
    public Dropbox()
    {
      pollingTimer = new System.Timers.Timer(POLLING_PERIOD);
      pollingTimer.Elapsed += new ElapsedEventHandler(pollingTimer_Elapsed);
    }

    ~Dropbox()
    {
      pollingTimer.Enabled = false;
      pollingTimer.Dispose();
    }

    public DropboxStatus Status { get; set; }

    public event DropboxStatusChangedEventHandler DropboxStatusChanged = null;

    void pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // The pipe may take longer than the polling period: skip while the previous poll still runs
      if (!System.Threading.Monitor.TryEnter(pollingTimer)) return;
      try
      {
        GetDropboxStatus();
      }
      finally
      {
        System.Threading.Monitor.Exit(pollingTimer);
      }
    }

    public void Start(string path)
    {
      // A null path, or a call while the timer is already running, does nothing, so the polled
      // folder stays fixed until the timer stops.
      if (path != null && !pollingTimer.Enabled)
      {
        dropboxDir = path;
        // Seeding with NotRunning means a first tick that finds no pipe raises no event, while any
        // other first result does.
        previousStatus = DropboxStatus.NotRunning;
        pollingTimer.Enabled = true;
      }
    }

    private void GetDropboxStatus()
    {
      var thisProcessId = GetCurrentProcessId();
      var threadId = GetCurrentThreadId();
      ProcessIdToSessionId(thisProcessId, out var sessionId);

      var protocolVersion = BitConverter.GetBytes(VERSION);
      var procId = BitConverter.GetBytes(thisProcessId);
      var thrId = BitConverter.GetBytes(threadId);
      var msgSize = BitConverter.GetBytes(VERSION_LEN);
      // The session id is appended to the pipe name, so session 1 gives PIPE_NAME followed by "1".
      var pipeName = PIPE_NAME + Convert.ToString(sessionId);

      UnicodeEncoding unicode = new UnicodeEncoding();
      byte[] encodedDir = unicode.GetBytes(dropboxDir);

      var inBuffer = new byte[16382]; // Large enough to hold PIPE_MESSAGE

      // The header is four 4-byte fields at offsets 0, 4, 8 and 12, followed by the UTF-16 folder
      // path from offset 16; unused bytes stay zero.
      protocolVersion.CopyTo(inBuffer, 0);
      procId.CopyTo(inBuffer, protocolVersion.Length);
      thrId.CopyTo(inBuffer, procId.Length + 4);
      msgSize.CopyTo(inBuffer, thrId.Length + 8);
      encodedDir.CopyTo(inBuffer, msgSize.Length + 12);

      var outBuffer = new byte[16382];
      // The call waits up to TIME_OUT (1000) milliseconds; a false result is reported as
      // NotRunning.
      var pipeAnswered = CallNamedPipe(pipeName, inBuffer, (uint)inBuffer.Length, outBuffer, (uint)outBuffer.Length, out var bytesRead, TIME_OUT);
      // The reply's fifth byte holds the state, compared below against the ASCII digits '0' to
      // '2'.
      var status = outBuffer[4];

      if (!pipeAnswered)
      {
        Status = DropboxStatus.NotRunning;
        if (DropboxStatusChanged != null && Status != previousStatus)
        {
          DropboxStatusChanged(DropboxStatus.NotRunning);
          previousStatus = Status;
        }
      }
      else
      {
        switch (status)
        {
          case PIPE_NO_FOLDER:
            Status = DropboxStatus.NotInDropbox;
            break;
          case PIPE_UPTODATE:
            Status = DropboxStatus.UpToDate;
            break;
          case PIPE_SYNCING:
            Status = DropboxStatus.Synchronizing;
            break;
          // Any other byte, such as '3', counts as a sync problem.
          default:
            Status = DropboxStatus.SyncProblem;
            break;
        }
        // Repeated identical results raise the event once, because previousStatus is updated only
        // when it fires.
        if (DropboxStatusChanged != null && Status != previousStatus)
        {
          DropboxStatusChanged(Status);
          previousStatus = Status;
        }
      }
    }

    [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
    [DllImport("kernel32.dll")] static extern bool CallNamedPipe(
    string lpNamedPipeName,
    byte[] lpInBuffer,
    uint nInBufferSize,
    [Out] byte[] lpOutBuffer,
    uint nOutBufferSize,
    out uint lpBytesRead,
    uint nTimeOut);

    const byte PIPE_NO_FOLDER = (byte)'0';
    const byte PIPE_UPTODATE = (byte)'1';
    const byte PIPE_SYNCING = (byte)'2';

    const UInt32 VERSION = 50627330;
    const UInt32 VERSION_LEN = 1;
    const UInt32 TIME_OUT = 1000;

    const string PIPE_NAME = @"\\.\PIPE\DropboxPipe_";
    const double POLLING_PERIOD = 500;

    System.Timers.Timer pollingTimer;
    private DropboxStatus previousStatus;
    private string dropboxDir;
  }
}
