/*
 * Holds the session with the remote server for one device. Connect records the address and
 * password, splits a "user:deviceGuid" user name, builds a ConnectionAPI client, loads the device
 * and picks a live-stream implementation by product. The actual sign-in happens lazily inside
 * IsConnected, which under a lock calls ConnectToServer whenever the last attempt is older than
 * fifteen seconds. Every public fetch method first calls ThrowIfNotConnected, which turns the
 * recorded failure into an authentication or connection-lost exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using GarvaNia.Api;
using GarvaNia.Api.Models;
using GarvaNia.LiveStream;
using Serilog;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Exceptions;

namespace GarvaNia.DriverFramework.Managers
{
  public class ConnectionManager : VideoOS.Platform.DriverFramework.Managers.ConnectionManager
  {
    /// <summary>
    /// Minimum spacing between sign-in attempts made through IsConnected, whether the last attempt
    /// succeeded or failed.
    /// </summary>
    private static readonly TimeSpan ConnectionCheckPeriod = TimeSpan.FromSeconds(15);


    private ConnectionAPI ConnectionAPI;
    /// <summary>
    /// MinValue forces the first IsConnected read after Connect to sign in.
    /// </summary>
    private DateTime _lastConnectCheck = DateTime.MinValue;
    private readonly object _isConnectedLock = new object();

    private Uri _uri;
    private String _userName;
    private Guid _deviceGuid;
    private SecureString _password;
    private bool _connected;
    private bool _authenticationIssue;
    private Api.Models.Device _device;
    private string _connectMessage = string.Empty;

    public override bool IsConnected
    {
      get
      {
        lock (_isConnectedLock)
        {
          // With no URI (before Connect) nothing is attempted and the last state is returned;
          // otherwise a check older than 15 seconds reconnects, so a read can block for a full
          // sign-in. Example: last check at t, a read at t+16 s reconnects, a read at t+10 s does
          // not.
          if (_uri != null && _lastConnectCheck + ConnectionCheckPeriod < DateTime.UtcNow)
            ConnectToServer();
          return _connected;
        }
      }
    }

    /// <summary>
    /// Returns null when not connected, and reading it can trigger a reconnect through IsConnected.
    /// </summary>
    public Api.Models.Device Device => IsConnected ? _device : null;

    /// <summary>
    /// This is the interface that provides access to the media data (audio + video, etc.) from the device.
    /// </summary>
    public IMuxedLiveStream MuxedLiveStream { get; private set; }

    public ConnectionManager(Container container) : base(container)
    {
    }

    /// <summary>
    /// Attempts to connect to a valid ZCM server
    /// </summary>
    /// <param name="uri">https://192.168.1.100:8443</param>
    /// <param name="userName">admin</param>
    /// <exception cref="ConnectionLostException"></exception>
    /// <exception cref="AuthenticationException"></exception>
    public override void Connect(Uri uri, string userName, SecureString password,
      ICollection<HardwareSetting> hardwareSettings)
    {
      Log.Information($"Connecting to {uri} as {userName}");
      _uri = uri;
      _password = password;
      _connected = false;
      _lastConnectCheck = DateTime.MinValue;

      // Order matters: the user name must be split before any sign-in, FetchDevice's connection
      // check performs the first sign-in, and CreateMuxedLiveStream reads Device, which needs both
      // that sign-in and the loaded device.
      SplitUsernameAndDevice(userName);
      BuildBaseProxy();
      FetchDevice();
      CreateMuxedLiveStream();
    }

    /// <exception cref="ConnectionLostException"></exception>
    public override void Close()
    {
      Log.Information($"Closing connection to {_uri} as {_userName}:{_deviceGuid}");
      // Clearing the client makes a later ConnectToServer build a new one; _uri stays set, so
      // IsConnected can still reconnect after Close.
      ConnectionAPI?.Disconnect();
      ConnectionAPI = null;
      _connected = false;
      // Flushes and closes the process-wide Serilog logger.
      Log.CloseAndFlush();
    }

    public byte[] FetchRecordingPartial(RecordingDescriptor recordingDescriptor, long? from, long? to)
    {
      ThrowIfNotConnected();
      return ConnectionAPI.FetchRecordingPartial(recordingDescriptor, from, to);
    }

    public byte[] FetchRecordingIndex(RecordingDescriptor recordingDescriptor)
    {
      ThrowIfNotConnected();
      return ConnectionAPI.FetchRecordingIndex(recordingDescriptor);
    }

    public byte[] FetchRecording(RecordingDescriptor recordingDescriptor)
    {
      ThrowIfNotConnected();
      return ConnectionAPI.FetchRecording(recordingDescriptor);
    }

    public ICollection<RecordingDescriptor> FetchRecordingDescriptors(DateTimeOffset? dateTime, Guid? uuid)
    {
      ThrowIfNotConnected();
      // Descriptors that have any Status value are dropped; only those with a null Status are
      // returned.
      return ConnectionAPI.FetchRecordingDescriptors(dateTime, uuid).Where(r => !r.Status.HasValue).ToList();
    }

    public Uri FetchLiveStreamUri()
    {
      ThrowIfNotConnected();
      // Update device in case the stream has changed
      if (_device == null)
        FetchDevice();
      // _device is fetched again only when it is null; otherwise the device loaded during Connect
      // is used.
      return ConnectionAPI.FetchLiveStreamUri(_device);
    }

    private void BuildBaseProxy()
    {
      // Replacing the client first disconnects the old one; the process-wide logger stays open.
      if (ConnectionAPI != null)
        ConnectionAPI.Disconnect();
      ConnectionAPI = new ConnectionAPI(_uri);
    }

    private void ConnectToServer()
    {
      if (ConnectionAPI == null)
        BuildBaseProxy();
      // Unwraps the SecureString into a plain string through NetworkCredential, then builds the
      // credential sent to the server.
      var insecurePassword = new NetworkCredential(string.Empty, _password).Password;
      var credentials = new NetworkCredential(_userName, insecurePassword);
      try
      {
        // The check time is stamped before the attempt, so a failed attempt also waits the full
        // period before the next retry.
        _lastConnectCheck = DateTime.UtcNow;
        // Runs the async sign-in on the thread pool and blocks; GetResult rethrows the original
        // exception rather than an AggregateException, which the type check in the catch below
        // depends on.
        Task.Run(() => ConnectionAPI.ConnectAsync(credentials)).GetAwaiter().GetResult();
        _connected = true;
        _connectMessage = string.Empty;
        _authenticationIssue = !_connected;
      }
      catch (Exception e)
      {
        Log.Error(e.Message);
        Log.Warning("Unable to connect to {Uri} using user name {UserName}", _uri, _userName);
        _connected = false;
        // The sign-in refuses rejected credentials with UnauthorizedAccessException.
        _authenticationIssue = e is UnauthorizedAccessException;
        _connectMessage = e.Message;
        // A fresh client replaces the failed one before the next attempt.
        BuildBaseProxy();
      }
    }

    private void FetchDevice()
    {
      ThrowIfNotConnected();
      try
      {
        _device = ConnectionAPI.FetchDevice(_deviceGuid);
        // The guid taken from the user name is written onto the returned device.
        _device.Guid = _deviceGuid;
        Log.Debug($"Found device {_deviceGuid} ({_device.Product.Code()}) on {_uri}");
      }
      catch
      {
        // A device lookup failure is logged and passed on to the caller.
        Log.Warning($"Unable to find specified device guid {_deviceGuid}");
        throw;
      }
    }

    private void CreateMuxedLiveStream()
    {
      try
      {
        // T2 and T2P share one implementation and T3 gets one bound to this manager; any other
        // product, or any exception here, is logged and rethrown.
        MuxedLiveStream = Device.Product switch
        {
          Product.T2 => new MuxedLiveStreamLogo(),
          Product.T2P => new MuxedLiveStreamLogo(),
          Product.T3 => new MuxedLiveStreamT3(this),
          _ => throw new Exception("The device that was connected to is of a type (" + _device.Product.Name() + ") that is currently not supported.")
        };
      }
      catch (Exception e)
      {
        Log.Warning(e, "Unable to connect to {Uri} using user name {UserName}", _uri, _userName);
        throw;
      }
    }

    private void SplitUsernameAndDevice(string userNameWithDevice)
    {
      // Example: "admin:<guid>" splits into two parts; a name with no colon or with extra colons
      // gives a different count and is rejected, and a malformed guid makes the Guid constructor
      // throw FormatException.
      var userAndCode = userNameWithDevice.Split(':');
      if (userAndCode.Length != 2)
        throw new VideoOS.Platform.DriverFramework.Exceptions.AuthenticationException("A device guid was not appended to the user name!");
      _userName = userAndCode[0];
      _deviceGuid = new Guid(userAndCode[1]);
    }

    private void ThrowIfNotConnected()
    {
      // Reading IsConnected here may reconnect; if it still fails, the failure type recorded by
      // the last attempt chooses the exception.
      if (IsConnected)
        return;
      if (_authenticationIssue)
        throw new VideoOS.Platform.DriverFramework.Exceptions.AuthenticationException("Login credentials not accepted");
      throw new VideoOS.Platform.DriverFramework.Exceptions.ConnectionLostException(_connectMessage);
    }
  }
}
