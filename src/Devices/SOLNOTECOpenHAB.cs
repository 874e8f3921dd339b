/*
 * Bridges an openHAB-style REST server to the driver's device model through a single client
 * object. Link validates the server, reads all items and scene-tagged items, and turns them into
 * device objects through equipment() and create(). It then opens a server-sent-events stream whose
 * state messages update those devices. Two worker queues keep work serial: one posts user
 * commands, the other applies stream events and full resynchronizations, where an empty string
 * means "resync". Lost logins back off between 60 and 300 seconds, a dropped stream retries after
 * ten seconds, and every change goes through the base class's onAdd, onUpdate and onEnd callbacks.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace SOLNOTEC.Devices
{
  ////////////////////////////////////////////////////////////////////////////////

  public class SOLNOTECOpenHAB : SOLNOTECBaseActions
  {
    public const int defaultPort = 8080; // default TCP port
    public const int retrySeconds = 60; // force between relogin attempts
    public const int retryMaximum = 300; // longest retry wait
    public const int reopenSeconds = 10; // wait between streams
    public const int resyncSeconds = 3; // wait between syncs
    public const int silentSeconds = 45; // server timeout
    public const int checkSeconds = 5; // response timeout
    public const string sceneTag = "Scene"; // scene's tag in equipment
    /// <summary>
    /// Raised when the server answers but is not the expected service, as opposed to onInvalidIP,
    /// which is raised when nothing answered.
    /// </summary>
    public Action onNotFound; // handle server & user errors

    /// <summary>
    /// Created by Link with a 15-second timeout and used by Login and by the stream queue's full
    /// updates.
    /// </summary>
    private SOLNOTECHttp httpLogin; // login
    /// <summary>
    /// Created by Link with the reopenSeconds timeout and used only by the command queue to post
    /// item values and scene runs.
    /// </summary>
    private SOLNOTECHttp httpStream; // for request responses
    /// <summary>
    /// Created lazily by TriggerStream and guarded by objSync, so that Cleanup and TriggerStream
    /// never see it half-built or half-disposed.
    /// </summary>
    private SOLNOTECHttp httpSync; // for event notifications
    /// <summary>
    /// Carries raw event JSON from Reaction plus the empty-string resync marker, so state events
    /// and full updates never run at the same time.
    /// </summary>
    private PCQueue<string> queueStream;
    private PCQueue<OpenHABCommand> queueCommands;
    //
    private SOLNOTECTimer timerReopen;
    private SOLNOTECTimer timerForce;
    private SOLNOTECTimer timerResync;
    //
    private volatile bool isTerminated;
    /// <summary>
    /// True while the event stream is live and the last full sync succeeded; StartReopen clears it
    /// and onExecute(http) restores it.
    /// </summary>
    private volatile bool online;
    /// <summary>
    /// True once Login has fully succeeded for the current session; ElapsedReopen uses it to skip a
    /// relogin, and ElapsedStream uses it to decide whether to reopen the stream.
    /// </summary>
    private volatile bool isOpen;
    /// <summary>
    /// Makes the "scenes denied" error appear once per Link call, because Link resets it.
    /// </summary>
    private volatile bool isTokenAsked;
    /// <summary>
    /// Set when the server replied with a failing status, so that Link can tell onNotFound apart
    /// from onInvalidIP.
    /// </summary>
    private volatile bool isNotFound;

    /// <summary>
    /// Serializes Link and ElapsedReopen so that a timed relogin never interleaves with a new Link.
    /// </summary>
    private readonly object objLock = new object();
    private readonly object objSync = new object();

    /// <summary>
    /// IDs already announced through onAdd; a device re-created under a known ID gets onUpdate
    /// instead, and ProcessDelete removes IDs so a replacement is announced again.
    /// </summary>
    private readonly HashSet<string> setAdd = new HashSet<string>();

    /// <summary>
    /// Maps each item name to the devices that contain that item, so a stream event can find its
    /// targets; StateOfDevices rebuilds it.
    /// </summary>
    private readonly Dictionary<string, List<IOpenHABDevice>> mapSSE =
      new Dictionary<string, List<IOpenHABDevice>>();

    /// <summary>
    /// Current relogin back-off; StartTimer doubles it after each use, and Link resets it to
    /// retrySeconds.
    /// </summary>
    private int waitSeconds = retrySeconds; // wait time for new session

    /// <summary>
    /// Extra measure devices keyed by the ID of the device they belong to; they are kept apart from
    /// Devices and are created by RegisterMeasure.
    /// </summary>
    private readonly Dictionary<string, OpenHABMeasure> mapMeasure =
      new Dictionary<string, OpenHABMeasure>();

    public SOLNOTECOpenHAB()
    { // constructor
    }

    ////////////////////////////////////////////////////////////////////////////

    public int Port { get; private set; } = defaultPort;

    private void setPort(int port)
    {
      Port = port;
    }

    ////////////////////////////////////////////////////////////////////////////

    public string Token { get; private set; } = string.Empty;

    private void setToken(string token)
    {
      Token = token;
    }

    ////////////////////////////////////////////////////////////////////////////

    public string Version { get; private set; } = string.Empty;

    private void setVersion(string version)
    {
      Version = version;
    }

    ////////////////////////////////////////////////////////////////////////////

    public override bool isOnline
    {
      get { return this.online; }
    }

    ////////////////////////////////////////////////////////////////////////////

    public Dictionary<string, IOpenHABDevice> Devices { get; private set; } = new Dictionary<string, IOpenHABDevice>();

    private void setDevices(Dictionary<string, IOpenHABDevice> devices)
    {
      Devices = devices;
    }

    ////////////////////////////////////////////////////////////////////////////

    public override string ToString()
    {
      // Summarizes the connection for the console as host:port, version, device count, online flag
      // and temperature scale.
      return string.Format(@"{0}:{1}, {2}, {3} devices, {4}, °{5}",
        Address, Port, Version, Devices.Count, isOnline, isCentigrade ? @"C" : @"F");
    }

    ////////////////////////////////////////////////////////////////////////////

    public override void Dispose()
    { // destructor
      onConsole?.Invoke(@"dispose()");
      try
      {
        // Set before Cleanup so that callbacks already running on timers or queues see termination
        // and return early.
        this.isTerminated = true;
        Cleanup();
        base.Dispose();
      }
      catch (Exception e)
      {
        onException?.Invoke(@"dispose()", e);
      }
    }

    /// <summary>
    /// Reads each resource and clears its field before disposing it, so concurrent readers find
    /// null instead of a disposed object; httpSync is swapped under objSync to match TriggerStream.
    /// </summary>
    private void Cleanup()
    {
      onConsole?.Invoke(@"cleanup()");
      SOLNOTECHttp sync;
      lock (this.objSync)
      { // prevent change during use
        sync = this.httpSync;
        this.httpSync = null; // destroyed by queue below
      }
      SOLNOTECTimer force = this.timerForce,
        reopen = this.timerReopen,
        resync = this.timerResync;
      PCQueue<string> stream = this.queueStream;
      PCQueue<OpenHABCommand> commands = this.queueCommands;
      SOLNOTECHttp login = this.httpLogin,
        request = this.httpStream;
      this.timerForce = null;
      this.timerReopen = null;
      this.timerResync = null;
      this.queueStream = null;
      this.queueCommands = null;
      this.httpStream = null;
      this.httpLogin = null;
      // Clearing these flags keeps ElapsedStream and ElapsedReopen from restarting anything that
      // belonged to the torn-down session.
      this.online = false;
      this.isOpen = false;
      force?.Dispose();
      reopen?.Dispose();
      resync?.Dispose();
      sync?.Dispose();
      stream?.Stop(false);
      commands?.Stop(false);
      login?.Dispose();
      request?.Dispose();
    }

    ////////////////////////////////////////////////////////////////////////////

    public void setConsole(Action<string> console)
    {
      onConsole = console;
      onConsole?.Invoke($"setConsole({console != null})");

      // Hands the new logger to every live HTTP client and every device, including measures, so
      // later output from all of them goes to the same place.
      SOLNOTECHttp http = this.httpSync;
      if (http != null)
        http.onConsole = console;
      http = this.httpLogin;
      if (http != null)
        http.onConsole = console;
      http = this.httpStream;
      if (http != null)
        http.onConsole = console;

      foreach (IOpenHABDevice device in deviceList())
        device.Device.onConsole = console;
    }

    ////////////////////////////////////////////////////////////////////////////

    private SOLNOTECHttp mkHttp(string host, int port, string token, int seconds)
    {
      onConsole?.Invoke($"mkHttp({host}, {port}, {seconds})");

      // Plain HTTP with self-signed certificates accepted; the bearer header is added only when a
      // token is given, so an empty token sends unauthenticated requests.
      SOLNOTECHttp http = new SOLNOTECHttp(secure: false, selfSign: true);
      http.onConsole = onConsole;
      http.onException = onException;
      http.Link($"{host}:{port}", seconds, @"json");
      if (!string.IsNullOrEmpty(token))
        http.AddBearerAuthentication(token);

      return http;
    }

    /// <summary>
    /// Returns a tri-state answer without touching the session: true for a JSON reply, false for an
    /// empty host or a 401/403, and null for no reply, another error status or a non-JSON body (for
    /// example an HTML page with status 200).
    /// </summary>
    public bool? checkLogin(string host, int port, string token)
    { // check login
      onConsole?.Invoke($"checkLogin({host}, {port}, {!string.IsNullOrEmpty(token)})");

      try
      { // check web token
        host = (host ?? string.Empty).Trim();
        if (host == string.Empty)
          return false; // invalid IP
        if (port <= 0)
          port = defaultPort;

        // A short-lived client with the 5-second checkSeconds timeout; the using block disposes it
        // on every return path.
        using (SOLNOTECHttp http = mkHttp(host, port, (token ?? string.Empty).Trim(), checkSeconds))
        {
          string text = http.getString(@"/rest/uuid", 1);
          if (!http.Answered)
            return null; // connection error
          if (http.Succeeded)
            return (text ?? string.Empty).TrimStart().StartsWith(@"{") ? true : (bool?)null;
          if (http.Status == 401 || http.Status == 403) // Unauthorized or Forbidden
            return false; // invalid credentials
          return null; // other server errors
        }
      }
      catch (Exception e)
      {
        onException?.Invoke(@"checkLogin()", e);
      }
      return null;
    }

    ////////////////////////////////////////////////////////////////////////////

    public bool Link(string host, int port, string token, bool waitForServer = false)
    { // obtain state
      onConsole?.Invoke($"Link({host}, {port}, {!string.IsNullOrEmpty(token)}, {waitForServer})");

      try
      { // blocked while not waiting

        // Everything here runs under objLock, so two Link calls, or a Link and a timed relogin,
        // cannot rebuild the session at the same time.
        lock (this.objLock)
        { // synchronized Link() changes

          if (this.isTerminated)
            return false;

          // Tears down any previous session first, so the new host, port and token never mix with
          // old clients, queues or timers.
          Cleanup();

          Address = (host ?? string.Empty).Trim();
          setPort(port > 0 ? port : defaultPort);
          setToken((token ?? string.Empty).Trim());
          // Resets the back-off and the one-time scene-denial notice for the new session.
          this.waitSeconds = retrySeconds;
          this.isTokenAsked = false;

          if (Address == string.Empty)
          {
            onInvalidIP?.Invoke();
            return false; // without retry
          }

          // syncHttp becomes httpLogin and also serves the stream queue's full updates; streamHttp
          // becomes httpStream and serves commands, so a slow command never blocks a resync.
          SOLNOTECHttp syncHttp = mkHttp(Address, Port, Token, 15);
          SOLNOTECHttp streamHttp = mkHttp(Address, Port, Token, reopenSeconds);
          PCQueue<OpenHABCommand> commandQueue = new PCQueue<OpenHABCommand>(@"OpenHAB-commands", ThreadPriority.Normal, 100);
          PCQueue<string> streamQueue = new PCQueue<string>(@"OpenHAB-stream", ThreadPriority.Normal, 500);
          // Each queue handler captures its client directly, so the handler keeps using the client
          // it started with even after the fields are replaced.
          commandQueue.onDequeued = command => onExecute(command, streamHttp);
          streamQueue.onDequeued = json => onExecute(json, syncHttp);

          this.httpLogin = syncHttp;
          this.httpStream = streamHttp;
          this.queueCommands = commandQueue;
          this.queueStream = streamQueue;

          // Dispose does not take objLock, so termination can arrive while the session is being
          // built; it is checked again here so nothing created above survives it.
          if (this.isTerminated)
          {
            Cleanup(); // prevent possible race condition
            return false; // aborted
          }

          // Devices kept from an earlier session are marked unavailable until fresh state arrives.
          foreach (IOpenHABDevice device in deviceList())
            POnlineChange(device);

          bool? logged = Login();
          if (logged == true)
            return true; // success
          if (logged == false)
            return false; // invalid user data
          // When Login cannot decide (null) and the caller will not wait, one notice is raised and
          // the call fails; when the caller waits, an error is reported, a retry is scheduled and
          // true is returned.
          if (!waitForServer)
          {
            if (this.isNotFound)
              onNotFound?.Invoke(); // weird address
            else
              onInvalidIP?.Invoke();
            return false;
          }
          onError?.Invoke($"OpenHAB server {Address}:{Port} did not reply"); // connection problem
          StartTimer();
          return true;
        }
      }
      catch (Exception e)
      {
        onException?.Invoke(@"Link()", e);
      }
      return false;
    }

    ////////////////////////////////////////////////////////////////////////////

    private bool? Login()
    {
      onConsole?.Invoke($"Login({Address}, {Port})");

      SOLNOTECHttp http = this.httpLogin;
      if (http == null || this.isTerminated)
        return false;

      bool? logged = checkJavaScript(http);

      if (logged != true)
        return logged; // progress or unauthorized

      //
      // logged in
      //

      List<OpenHABItem> openHABItems = Items(http);
      // A null item list with 401/403 is a token problem; any other failure sets isNotFound to
      // whether the server replied at all, so Link can choose the right notice.
      if (openHABItems == null)
      {
        if (http.Status == 401 || http.Status == 403) // unauthorized
        {
          onInvalidToken?.Invoke();
          return false;
        }
        this.isNotFound = http.Answered;
        return null; // other server error
      }

      // A null result here is tolerated: Synchronize then keeps the existing scenes instead of
      // dropping them.
      List<KeyValuePair<string, string>> openHABGroups = Groups(http);

      //
      // succeeded
      //

      isLinked = true;
      // Both flags are set before Synchronize and TriggerStream, because TriggerStream reads
      // online and ElapsedStream requires isOpen.
      this.isOpen = true;
      this.online = true;

      Synchronize(openHABItems, openHABGroups);
      TriggerStream();

      return true;
    }

    /// <summary>
    /// Probes a fixed configuration path: no reply gives null, 401/403 gives false with
    /// onInvalidToken, another HTTP failure gives null with isNotFound set, and a reply that is not
    /// an object with "version" and "id" gives false with onNotFound.
    /// </summary>
    private bool? checkJavaScript(SOLNOTECHttp http)
    { // verify JavaScript presence
      onConsole?.Invoke(@"checkJavaScript()");
      try
      {
        // Cleared on every probe, so a not-found result from an earlier attempt cannot leak into
        // this one.
        this.isNotFound = false;
        string text = http.getString(@"/rest/services/org.openhab.core.automation.module.script.rulesupport/script.conf/org.openhab.jsscripting/enabled", 1);
        if (!http.Answered)
          return null; // progress
        if (http.Status == 401 || http.Status == 403) // unauthorized
        {
          onInvalidToken?.Invoke();
          return false;
        }
        if (!http.Succeeded)
        {
          this.isNotFound = true;
          return null; // HTTP failure
        }
        if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith(@"{"))
        {
          onNotFound?.Invoke();
          return false; // JSON does not start with the "{" character
        }
        JObject json = JObject.Parse(text);
        if (json[@"version"] == null || json[@"id"] == null)
        {
          onNotFound?.Invoke();
          return false; // JSON does not have the "version" and "id" fields
        }
        //
        // support verified
        //
        Model = @"OpenHAB";
        // The version is read from a nested object of the reply and becomes empty when that object
        // is absent.
        setVersion((json[@"konnected"]?[@"version"]?.ToString()) ?? string.Empty);
        FirmwareVersion = Version;
        // Any unit system other than "US", including a missing field that defaults to "SI",
        // selects Celsius.
        isCentigrade = (json[@"unitSystem"]?.ToString() ?? @"SI") != @"US";
        onConsole?.Invoke($"Cloned {this}");
        return true; // compatible system
      }
      catch (Exception e)
      {
        onException?.Invoke(@"checkJavaScript()", e);
      }
      // Reached only after an exception, for example when the body starts with "{" but is not
      // valid JSON.
      onNotFound?.Invoke();
      return false;
    }

    ////////////////////////////////////////////////////////////////////////////

    private List<OpenHABItem> Items(SOLNOTECHttp http)
    { // obtain all devices with states
      onConsole?.Invoke(@"Items()");
      try
      { // parse JSON
        // Fetches every item with its current state; this list drives both device creation and
        // full resynchronization.
        string text = http.getString(@"/rest/items", 1);
        if (!http.Succeeded || string.IsNullOrEmpty(text))
        {
          onError?.Invoke(@"OpenHAB: REST API failed, " + (http.Answered ? $"{http.Status}" : http.NoAnswerReason) + @", additional data below"); // connection or server error
          return null; // failure or unavailable
        }
        List<OpenHABItem> result = new List<OpenHABItem>();
        var parsed = JArray.Parse(text);
        foreach (JToken token in parsed)
        {
          // Entries that OpenHABItem.parse rejects are dropped without failing the whole list.
          OpenHABItem item = OpenHABItem.parse(token as JObject);
          if (item != null)
            result.Add(item);
        }
        return result; // list of devices with states
      }
      catch (Exception e)
      {
        onException?.Invoke(@"Items()", e);
      }
      return null;
    }

    private List<KeyValuePair<string, string>> Groups(SOLNOTECHttp http)
    { // obtain only groups of scenes
      onConsole?.Invoke(@"Groups()");
      try
      { // parse JSON
        // Asks only for name, tags and label, plus homekit metadata, to keep this second full
        // listing small.
        string text = http.getString(
          @"/rest/items" +
            @"?fields=name%2Ctags%2Clabel" + // ",tags,label"
            @"&metadata=homekit", 1);
        if (!http.Succeeded || string.IsNullOrEmpty(text))
        {
          // A denial is reported only when a token was supplied, and only once per Link.
          if (Token != string.Empty && (http.Status == 401 || http.Status == 403) && !this.isTokenAsked)
          {
            this.isTokenAsked = true;
            onError?.Invoke(@"OpenHAB: REST API for scenes denied access");
          }
          return null; // failure or unavailable
        }
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
        var parsed = JArray.Parse(text);
        foreach (JToken token in parsed)
        { // filter by tags
          JArray tags = token[@"tags"] as JArray;
          // Only an exact "Scene" tag counts; the scene's display name falls back to the item name
          // when the label is empty.
          if (tags != null && tags.Any(tag => tag?.ToString() == sceneTag))
          {
            string name = token[@"name"]?.ToString() ?? string.Empty;
            if (name != string.Empty)
            {
              string label = token[@"label"]?.ToString() ?? string.Empty;
              result.Add(new KeyValuePair<string, string>(name, label == string.Empty ? name : label));
            }
          }
        }
        return result; // name-label pairs
      }
      catch (Exception e)
      {
        onException?.Invoke(@"Groups()", e);
      }
      return null; // failure or unavailable
    }

    ////////////////////////////////////////////////////////////////////////////

    private void StartTimer()
    { // wait time till next login retry
      onConsole?.Invoke($"StartTimer({this.waitSeconds})");
      this.timerReopen?.Dispose();
      this.timerReopen = new SOLNOTECTimer(ElapsedReopen, this.waitSeconds); // time in seconds
      // Starting from 60 seconds the waits run 60, 120, 240, then 300 (the smaller of 300 and
      // 480), and stay at 300 until Link resets them.
      this.waitSeconds = Math.Min(retryMaximum, this.waitSeconds * 2);
    }

    private void ElapsedReopen()
    {
      onConsole?.Invoke(@"ElapsedReopen()");
      try
      {
        lock (this.objLock)
        { // synchronized Link() changes
          // Skips the relogin when the session was terminated, is already logged in, or was
          // cleaned up by a newer Link.
          if (this.isTerminated || this.isOpen || this.httpLogin == null)
            return; // dead or closed
          bool? logged = Login();
          // Only an undecided (null) result schedules another attempt; a definite false stops
          // retrying until Link is called again.
          if (!logged.HasValue)
            StartTimer(); // retry delayed
        }
      }
      catch (Exception e)
      {
        onException?.Invoke(@"ElapsedReopen()", e);
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static List<OpenHABEquipment> equipment(List<OpenHABItem> items)
    { // map device structure
      // Names of parents that own at least one point; a plain item under such a parent is already
      // covered by that parent's entry.
      HashSet<string> setPoint = new HashSet<string>(items.Where(item => item.isPoint).Select(item => item.PointOf));
      List<OpenHABEquipment> result = new List<OpenHABEquipment>();
      foreach (OpenHABItem item in items)
      { // map fixed list
        if (item.isEquipment)
        { // group already known
          // A non-group equipment item is its own only point, while a group gathers every item
          // whose PointOf names it.
          IEnumerable<OpenHABItem> points = !item.isGroup ? new OpenHABItem[] { item } : items.Where(point => point.PointOf == item.Name);
          result.Add(new OpenHABEquipment(item, points));
        }
        else if(!item.isGroup && !item.Semantic.StartsWith(@"Point"))
        { // single item
          if (item.PointOf != string.Empty && setPoint.Contains(item.PointOf))
            continue;
          if (item.Groups.Any(group => setPoint.Contains(group)))
            continue;
          result.Add(new OpenHABEquipment(item, new OpenHABItem[] { item }));
        }
      }
      return result;
    }

    /// <summary>
    /// Picks a device class for an equipment entry, and the first test that matches wins, so the
    /// order of these checks decides ties; null means the entry is skipped.
    /// </summary>
    public IOpenHABDevice create(OpenHABEquipment e)
    {
      onConsole?.Invoke($"create({e})");
      OpenHABItem root = e.Root;

      // With a semantic class, typed checks run first, then generic media, relay, measure and
      // sensor checks, and finally switch-based fallbacks.
      if (e.Class != string.Empty)
      { // as-defined class
        if (OpenHABThermostat.isThermostat(e))
          return new OpenHABThermostat(this, e);
        if (e.isClass(@"Door") && OpenHABLock.isLock(e))
          return new OpenHABLock(this, e);
        if (e.isClass(@"Curtain") || e.isClass(@"Blinds"))
        {
          if (OpenHABCover.isCover(e))
            return new OpenHABCover(this, e);
        }
        if (e.isClass(@"CoveringPublicDoor") && OpenHABCover.isCover(e))
          return new OpenHABCover(this, e);
        if (e.isClass(@"FanHighSpeed") && OpenHABFan.isFan(e))
          return new OpenHABFan(this, e);
        if (e.isClass(@"Light") && OpenHABLight.isLight(e))
          return new OpenHABLight(this, e);
        if (OpenHABMedia.isMedia(e))
          return new OpenHABMedia(this, e);
        if (OpenHABRelay.isRelay(e))
          return new OpenHABRelay(this, e);
        if (OpenHABMeasure.kindOf(e) != OpenHABMeasureKind.none)
          return new OpenHABMeasure(this, e, null);
        if (OpenHABSensor.kindOf(e) != null)
          return new OpenHABSensor(this, e);
        if (OpenHABMeasure.measures(e, true))
          return new OpenHABMeasure(this, e, null);
        // A door or covering that failed the cover check is dropped rather than falling through to
        // the light or relay fallbacks below.
        if (e.isClass(@"CoveringPublicDoor") || e.isClass(@"Curtain") || e.isClass(@"Blinds"))
          return null;
        if (OpenHABLight.isLight(e) && e.point(@"Switch") == null)
          return new OpenHABLight(this, e);
        if (e.point(@"Switch") != null)
          return new OpenHABRelay(this, e);
        return null;
      }

      // Without a semantic class, the device type follows only the root item's base type; for
      // example a Rollershutter root becomes a cover and a String root is skipped.
      switch(root.BaseType)
      { // filter by type
        case @"Switch":
          return new OpenHABRelay(this, e);
        case @"Dimmer":
        case @"Color":
          return new OpenHABLight(this, e);
        case @"Rollershutter":
          return new OpenHABCover(this, e);
        case @"Number":
          return new OpenHABMeasure(this, e, null);
        case @"Player":
          return new OpenHABMedia(this, e);
        default:
          break;
      }

      return null;
    }

    /// <summary>
    /// A class of "Light" with Switch and Dimmer points gives "Light:Switch,Dimmer"; Synchronize
    /// keeps an existing device only while this signature is unchanged, and the points must keep
    /// their order.
    /// </summary>
    private static string sign(OpenHABEquipment e)
    { // equipment signature
      return e.Class + @":" + string.Join(@",", e.Points.Select(o => o.BaseType));
    }

    ////////////////////////////////////////////////////////////////////////////

    private List<IOpenHABDevice> deviceList()
    {
      onConsole?.Invoke(@"Devices()");
      List<IOpenHABDevice> result;
      lock (Devices)
        result = Devices.Values.ToList();
      lock (mapMeasure)
        result.AddRange(mapMeasure.Values);
      return result;
    }

    /// <summary>
    /// Applies a fresh item list without recreating unchanged devices: matching devices take the
    /// new states, changed ones are replaced, unknown ones are created, and missing ones are marked
    /// unavailable but stay in Devices.
    /// </summary>
    private void Synchronize(List<OpenHABItem> items, List<KeyValuePair<string, string>> scenes)
    { // incremental update
      onConsole?.Invoke($"Synchronize({items.Count}, {scenes?.Count})");
      bool signal = false;
      HashSet<string> setCurrent = new HashSet<string>();
      // ToDictionary throws on duplicate item names, which would abort the whole sync through the
      // caller's exception handler.
      Dictionary<string, OpenHABItem> mapItem = items.ToDictionary(i => i.Name, i => i);
      foreach (OpenHABEquipment equipment in equipment(items))
      {
        setCurrent.Add(equipment.Name);
        IOpenHABDevice existing;
        lock (Devices)
          Devices.TryGetValue(equipment.Name, out existing);
        if (existing != null && existing.Equipment != null)
        { // preserve device for uninterrupted operability
          // With the same signature the device object is kept, so references held by the host and
          // by pending commands remain valid, and only item states are copied into it.
          if (sign(equipment) == sign(existing.Equipment))
          {
            foreach (OpenHABItem point in existing.Equipment.Points)
            { // copy states
              if (mapItem.TryGetValue(point.Name, out OpenHABItem item))
                point.take(item);
            }
            existing.Equipment.Root.take(mapItem[equipment.Name]);
            existing.Device.Address = Address;
            existing.update();
            onUpdate?.Invoke(existing.Device);
            signal |= RegisterMeasure(existing);
            continue;
          }
          onConsole?.Invoke($"delete() {equipment}");
          ProcessDelete(existing); // changed equipment
        }
        // Reached for a new equipment entry or after ProcessDelete removed a changed one.
        existing = create(equipment);
        if (existing == null)
        {
          onConsole?.Invoke($"Omitting {equipment}");
          continue;
        }
        existing.Device.onConsole = onConsole;
        existing.Device.onException = onException;
        lock (Devices)
          Devices[equipment.Name] = existing;
        bool isNew;
        // setAdd decides between onAdd and onUpdate, so a device re-created under an ID already
        // announced is reported as an update.
        lock (setAdd)
          isNew = setAdd.Add(equipment.Name);
        if (isNew)
        {
          onAdd?.Invoke(existing.Device);
          signal = true;
        }
        else
          onUpdate?.Invoke(existing.Device);
        signal |= RegisterMeasure(existing);
      }
      //
      // synchronize scenes
      //
      signal |= Synchronize(scenes, setCurrent);
      //
      // remove old devices
      //
      List<IOpenHABDevice> list;
      // Devices not seen in this sync, which includes scenes not seen by the scene pass, are only
      // marked unavailable, and their measures with them.
      lock (Devices)
        list = Devices.Values.Where(e => !setCurrent.Contains(e.DeviceId)).ToList();

      foreach (IOpenHABDevice oldDevice in list)
      {
        onConsole?.Invoke($"delete() {oldDevice.DeviceId}");
        POnlineChange(oldDevice);
        OpenHABMeasure oldMeasure;
        lock (mapMeasure)
          mapMeasure.TryGetValue(oldDevice.DeviceId, out oldMeasure);
        if (oldMeasure != null)
          POnlineChange(oldMeasure);
      }
      // Rebuilds the event-routing map after all creations and replacements, then fires onEnd once
      // if anything new was announced.
      StateOfDevices();
      if (signal)
        onEnd?.Invoke();
    }

    /// <summary>
    /// Applies scene name and label pairs and returns whether a new scene was announced; a null
    /// list means scenes could not be read, so every known scene is counted as current and
    /// refreshed.
    /// </summary>
    private bool Synchronize(List<KeyValuePair<string, string>> scenes, HashSet<string> setCurrent)
    {
      onConsole?.Invoke($"Synchronize({scenes?.Count})");
      if (scenes == null)
      { // update only
        lock (Devices)
        {
          foreach (OpenHABScene scene in Devices.Values.OfType<OpenHABScene>())
            setCurrent.Add(scene.DeviceId);
        }
        //
        // assume nothing changed
        //
        foreach (OpenHABScene scene in deviceList().OfType<OpenHABScene>())
        {
          scene.update();
          onUpdate?.Invoke(scene);
        }
        return false;
      }
      bool signal = false;
      foreach (KeyValuePair<string,string> pair in scenes)
      {
        string uid = OpenHABScene.idOf(pair.Key);
        setCurrent.Add(uid);
        IOpenHABDevice existing;
        lock (Devices)
          Devices.TryGetValue(uid, out existing);
        OpenHABScene scene = existing as OpenHABScene;
        if (scene != null)
        { // preserve device for uninterrupted operability
          scene.Address = Address;
          scene.update();
          onUpdate?.Invoke(scene);
          continue;
        }
        // New scenes are created only for names not seen before, and an existing scene keeps its
        // original label.
        scene = new OpenHABScene(this, pair.Key, pair.Value);
        scene.onConsole = onConsole;
        scene.onException = onException;
        lock (Devices)
          Devices[uid] = scene;
        bool isNew;
        lock (setAdd)
          isNew = setAdd.Add(uid);
        if (isNew)
        {
          onAdd?.Invoke(scene);
          signal = true;
        }
      }
      return signal;
    }

    /// <summary>
    /// Adds a companion measure device to a device whose equipment carries measurements; measures,
    /// thermostats, scenes and devices without equipment are excluded.
    /// </summary>
    private bool RegisterMeasure(IOpenHABDevice device)
    { // create additional measure device
      onConsole?.Invoke(@"RegisterMeasure() " + device.DeviceId);
      if (device is OpenHABMeasure || device is OpenHABThermostat || device is OpenHABScene || device.Equipment == null)
        return false;
      if (!OpenHABMeasure.measures(device.Equipment, false))
        return false;
      OpenHABMeasure measure;
      bool created = false;
      lock (mapMeasure)
      {
        mapMeasure.TryGetValue(device.DeviceId, out measure);
        // The measure is rebuilt when its owner (Of) is no longer the current device object, for
        // example after ProcessDelete replaced that device.
        if (measure == null || measure.Of != device)
        { // obsolete
          measure = new OpenHABMeasure(this, device.Equipment, device);
          measure.onConsole = onConsole;
          measure.onException = onException;
          mapMeasure[device.DeviceId] = measure;
          created = true;
        }
      }
      if (!created)
      {
        measure.Address = Address;
        measure.update();
        onUpdate?.Invoke(measure);
        return false;
      }
      bool isNew;
      lock (setAdd)
        isNew = setAdd.Add(measure.ID);
      if (isNew)
        onAdd?.Invoke(measure);
      else
        onUpdate?.Invoke(measure);
      // Returns true only when a measure was announced through onAdd, which makes Synchronize fire
      // onEnd.
      return isNew;
    }

    /// <summary>
    /// Removes a changed device and its measure from every collection and from setAdd, so their
    /// replacements are announced with onAdd, and marks the old objects unavailable.
    /// </summary>
    private void ProcessDelete(IOpenHABDevice device)
    { // destroying a device that has changed
      onConsole?.Invoke(@"ProcessDelete() " + device.DeviceId);
      lock (Devices)
        Devices.Remove(device.DeviceId);
      lock (setAdd)
        setAdd.Remove(device.DeviceId);
      POnlineChange(device);
      OpenHABMeasure measure;
      lock (mapMeasure)
      {
        if (!mapMeasure.TryGetValue(device.DeviceId, out measure))
          return;
        mapMeasure.Remove(device.DeviceId);
      }
      lock (setAdd)
        setAdd.Remove(measure.ID);
      POnlineChange(measure);
    }

    ////////////////////////////////////////////////////////////////////////////

    private void StateOfDevices()
    { // reorder item list to states
      onConsole?.Invoke($"StateOfDevices()");
      Dictionary<string, List<IOpenHABDevice>> mapPoints = new Dictionary<string, List<IOpenHABDevice>>();
      List<IOpenHABDevice> list;
      foreach (IOpenHABDevice device in deviceList())
      {
        if (device.Equipment == null)
          continue;
        // The root is added so that events for a group item also reach the device; Distinct stops
        // a root that is also a point from being listed twice.
        foreach (OpenHABItem point in device.Equipment.Points.Concat(new[] { device.Equipment.Root }).Distinct())
        { // collect equipment per point ID
          if (!mapPoints.TryGetValue(point.Name, out list))
            mapPoints[point.Name] = list = new List<IOpenHABDevice>();
          if (!list.Contains(device))
            list.Add(device);
        }
      }
      lock (mapSSE)
      {  // synchronized assignment
        mapSSE.Clear();
        foreach (KeyValuePair<string,List<IOpenHABDevice>> pair in mapPoints)
          mapSSE[pair.Key] = pair.Value; // move
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    private void POnlineChange(IOpenHABDevice device)
    {
      onConsole?.Invoke($"POnlineChange({device.DeviceId}, {device.Device.isAvailable})");
      if (!device.Device.isAvailable)
        return;
      device.Device.isAvailable = false;
      onUpdate?.Invoke(device.Device);
    }

    ////////////////////////////////////////////////////////////////////////////

    public void command(IOpenHABDevice device, OpenHABItem item, string value)
    { // user action
      // Queues a value for an item; an empty value, a missing queue, or a device that is no longer
      // the registered instance is dropped without notice.
      onConsole?.Invoke(@"command() " + device?.DeviceId + ", " + item?.Name + ", " + value);
      PCQueue<OpenHABCommand> queue = queueCommands;
      if (queue == null || device == null || item == null || string.IsNullOrEmpty(value))
        return;
      IOpenHABDevice existing;
      lock (Devices)
        Devices.TryGetValue(device.DeviceId, out existing);
      // Measures are not stored in Devices, so they skip the identity check that rejects devices
      // replaced by Synchronize.
      if (existing != device && !(device is OpenHABMeasure))
        return; // broken link
      queue.TryEnqueue(new OpenHABCommand() { item = item.Name, value = value });
    }

    public void runScene(string uid)
    {
      onConsole?.Invoke(@"runScene() " + uid);
      PCQueue<OpenHABCommand> queue = queueCommands;
      if (queue == null || string.IsNullOrEmpty(uid))
        return;
      // Only rule is set, which tells onExecute to run the scene instead of posting an item value.
      queue.TryEnqueue(new OpenHABCommand() { rule = uid });
    }

    /// <summary>
    /// Runs on the command queue's thread: a scene is started by posting "{}" to its runnow
    /// endpoint, and an item is set by posting the raw value as text.
    /// </summary>
    private void onExecute(OpenHABCommand command, SOLNOTECHttp http)
    {
      onConsole?.Invoke($"onExecute({command})");
      try
      { // blocked operation
        if (this.isTerminated)
          return;
        if (command.rule != null)
          http.postString(@"/rest/rules/" + Uri.EscapeDataString(command.rule) + @"/runnow", @"{}",
            null, @"json"); // start scene
        else
          http.postString(@"/rest/items/" + Uri.EscapeDataString(command.item), command.value,
            null, @"txt"); // control device
        if (http.Succeeded)
          return; // accepted
        // Only 401 raises onInvalidToken here; every failure, 401 included, is also reported
        // through onError.
        if (http.Status == 401)
          onInvalidToken?.Invoke();
        string message = http.Answered ? $"{http.Status}" : http.NoAnswerReason;
        onError?.Invoke(command.rule != null ?
          @"OpenHAB: executing scene " + command.rule + @" failed (" + message :
          @"OpenHAB: setting state " + command.value + @" to item " + command.item + @" failed (" + message);
      }
      catch (Exception e)
      {
        onException?.Invoke(@"onExecute()", e);
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    private void TriggerStream()
    {
      onConsole?.Invoke($"TriggerStream({Address}, {Port})");
      if (this.isTerminated)
        return;
      SOLNOTECHttp http;
      lock (this.objSync)
      { // shared, prevent dispose() while new stream is created
        if (this.isTerminated)
          return;
        if (this.httpSync == null)
          this.httpSync = mkHttp(Address, Port, Token, 15);
        http = this.httpSync;
      }
      if (http.openStream(@"/rest/events?topics=openhab/items/*/state", Reaction, ElapsedEnded, silentSeconds)) // SSE channel
      {
        onConsole?.Invoke(@"SSE channel opened");
        // When the stream opens while the driver is offline, the resync marker is queued so a full
        // update runs and sets online again; if the queue refuses it, a resync timer is armed
        // instead.
        if (!this.online)
        { // race condition prevention
          if (this.queueStream?.TryEnqueue(string.Empty) != true)
            StartResync();
        }
        return;
      }
      onConsole?.Invoke(@"SSE channel closed, " + (http.Answered ? $"{http.Status}" : http.NoAnswerReason) + @", additional data below");
      if (http.Status == 401 || http.Status == 403)
        onInvalidToken?.Invoke();
      StartReopen();
    }

    /// <summary>
    /// Runs on the stream's callback and only queues the raw data, so parsing and device updates
    /// happen serially on the stream queue.
    /// </summary>
    private void Reaction(string reason, string data, string id)
    {
      onConsole?.Invoke(@"Reaction() " + reason);
      if (reason != @"openhab/items/*/state" || string.IsNullOrEmpty(data))
        return; // unknown type of event, invalid
      PCQueue<string> queue = this.queueStream;
      if (queue == null)
        return;
      queue.TryEnqueue(data);
    }

    /// <summary>
    /// Any end of the stream, including a silence longer than silentSeconds, goes through the same
    /// reopen path.
    /// </summary>
    private void ElapsedEnded(string reason)
    {
      onConsole?.Invoke(@"ElapsedEnded() " + reason);
      StartReopen();
    }

    /// <summary>
    /// Marks the driver offline and every device unavailable, then arms timerForce for
    /// reopenSeconds; each call replaces the pending reopen timer.
    /// </summary>
    private void StartReopen()
    { // wait a few seconds before any try
      onConsole?.Invoke(@"StartReopen()");
      try
      {
        this.online = false;
        if (this.isTerminated)
          return;
        foreach (IOpenHABDevice device in deviceList())
          POnlineChange(device);
        this.timerForce?.Dispose();
        this.timerForce = new SOLNOTECTimer(ElapsedStream, reopenSeconds); // seconds
      }
      catch (Exception e)
      {
        onException?.Invoke(@"StartReopen()", e);
      }
    }

    /// <summary>
    /// Runs on the stream queue: the empty-string marker performs a full update, and any other text
    /// is parsed as an event whose topic must split into four parts beginning with "openhab".
    /// </summary>
    private void onExecute(string json, SOLNOTECHttp http)
    {
      onConsole?.Invoke($"onExecute({json})");
      try
      { // extracting data from JSON
        if (json == string.Empty)
        {
          onExecute(http); // resynchronize
          return;
        }
        JObject message = JObject.Parse(json);
        string[] words = (message[@"topic"]?.ToString() ?? string.Empty).Split('/');
        if (words.Length != 4 || words[0] != @"openhab")
          return;
        if (words[1] != @"items" || words[3] != @"state")
        {
          StartResync();
          return;
        }
        // The payload is itself a JSON string inside the event, so it is parsed a second time to
        // reach "value".
        JObject data = JObject.Parse(message[@"payload"]?.ToString() ?? @"{}");
        string value = data[@"value"]?.ToString();

        string entry = words[2];
        List<IOpenHABDevice> list;
        lock (mapSSE)
        {
          if (!mapSSE.TryGetValue(entry, out list))
            return; // not in collection
          // The list is copied so the lock is released before device updates and callbacks run.
          list = list.ToList(); // snapshot
        }
        foreach (IOpenHABDevice device in list)
        {
          // Every item with the event's name is updated, whether it is a point or the root, and
          // stamped with the local time.
          foreach (OpenHABItem item in device.Equipment.Points.Concat(new[] { device.Equipment.Root }).Where(point => point.Name == entry))
          {
            item.setState(value);
            item.Date = DateTime.Now;
          }
          device.update();
          onUpdate?.Invoke(device.Device);
        }
      }
      catch (Exception e)
      {
        onException?.Invoke(@"onExecute()", e);
      }
    }

    /// <summary>
    /// Replaces any pending resync timer with a fresh resyncSeconds wait before a full update.
    /// </summary>
    private void StartResync()
    { // wait a few seconds before any request
      onConsole?.Invoke($"StartResync()");

      this.timerResync?.Dispose();
      this.timerResync = new SOLNOTECTimer(ElapsedResync, resyncSeconds); // seconds
    }

    /// <summary>
    /// Performs the full update on the stream queue's thread; when the item list cannot be read,
    /// another attempt is queued after reopenSeconds instead of changing anything.
    /// </summary>
    private void onExecute(SOLNOTECHttp http)
    { // full update
      onConsole?.Invoke(@"onExecute()");
      if (this.isTerminated)
        return;
      List<OpenHABItem> items = Items(http);
      if (items == null)
      {
        this.timerResync?.Dispose();
        this.timerResync = new SOLNOTECTimer(ElapsedNone, reopenSeconds);
        return; // will try again
      }
      SOLNOTECHttp sync = this.httpSync; // another channel
      // Online is restored only while the event stream is actually running, so a resync made
      // during a stream outage leaves the driver offline.
      this.online = sync != null && sync.isStreaming;
      List<KeyValuePair<string, string>> scenes = Groups(http);
      Synchronize(items, scenes);
    }

    private void ElapsedStream()
    {
      // Reopens the stream only for a session that logged in successfully, since isOpen is cleared
      // by Cleanup.
      if (!this.isTerminated && this.isOpen)
        TriggerStream();
    }

    private void ElapsedResync()
    {
      // Routes the full update through the stream queue, so it never overlaps with applying a
      // state event.
      if (!this.isTerminated)
        this.queueStream?.TryEnqueue(string.Empty); // trigger full update
    }

    private void ElapsedNone()
    { // skipped missed sync
      if (!this.isTerminated)
        this.queueStream?.TryEnqueue(string.Empty); // trigger full update
    }

    ////////////////////////////////////////////////////////////////////////////
  }
}
