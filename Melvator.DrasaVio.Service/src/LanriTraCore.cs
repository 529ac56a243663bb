/*
 * Hosts the service core. It reads registry settings, with the machine policy key chained ahead of
 * the settings key, builds connectors, message handler factories, a data store, security and a
 * settings cache, then starts them and creates a named mutex. Each connector's MessageReceived
 * event feeds HandleMessage, which picks a handler factory by the request's message type and runs
 * the handler under an auth context that reads the core's current fields. StopService closes the
 * mutex, stops connectors and disposes the store, cache, security and settings, and a later
 * StartService builds those again. A post-process callback of the cache coordinator reconfigures
 * log4net appenders from the cached settings, and at debug level it queues a sweep that moves
 * failover log files into the primary log folder.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Caching;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Logging;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.Connectors;
using Melvator.DrasaVio.Service.Settings;
using Melvator.DrasaVio.Settings;
using Melvator.Configuration;
using Melvator.Util;
using Microsoft.Win32;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using log4net.Util;
using log4net.Filter;
using System.Linq;
using log4net.Ext.ECFileStream;

namespace Melvator.DrasaVio.Service
{
  public class LanriTraCore
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(LanriTraCore));

    /// <summary>
    /// Connectors in the order they were added; HandleMessage is subscribed to each one as it is
    /// added, in the constructor or in Configure.
    /// </summary>
    private IList<IConnector> connectors = new List<IConnector>();
    /// <summary>
    /// Maps a request message type to the factory that builds its handler; a later registration for
    /// the same type replaces the earlier one.
    /// </summary>
    private IDictionary<Type, IMessageHandlerFactory> handlerFactories = new Dictionary<Type, IMessageHandlerFactory>();
    /// <summary>
    /// Named mutex created at the end of StartService and closed by StopService.
    /// </summary>
    private Mutex alive;

    internal const String SETTINGS_REGISTRY_PATH = @"Software\Melvator Software\DrasaVio\Settings";
    internal const String SECURE_SETTINGS_REGISTRY_PATH = @"Software\Melvator Software\DrasaVio\SecureSettings";
    internal const String AUTODUMP = "MemLogAutoDump";

    /// <summary>
    /// Set only after a Configure that did not throw; it keeps connector and handler setup to one
    /// time per instance.
    /// </summary>
    private bool _configured = false;
    private IDataStore dataStore;
    private ISecurity security;

    // Not the most elegant solution ever, but this class exposes most of the
    // stuff we will need from settings singleton.  Also includes the
    // capability to override settings we have reason to.
    private DataStoreCachingSettingsBase settings;

    /// <summary>
    /// Rebuilt by each Configure, holding the settings object and the logging post-process;
    /// StopCache disposes it.
    /// </summary>
    private Melvator.DrasaVio.Settings.CacheCoordinator cacheCoordinator;

    /// <summary>
    /// Filled lazily by the PrimaryDomainName property and never cleared.
    /// </summary>
    private String primaryDomainName;

    private EventWaitHandle trigger;
    private RegisteredWaitHandle threadPoolWaiter;

    public LanriTraCore() { }

    /// <summary>
    /// Takes one ready connector and data store. Configure still adds the connectors listed in the
    /// registry after this one, and it keeps this store until the first stop disposes it.
    /// </summary>
    public LanriTraCore(IConnector connector, IDataStore dataStore)
    {
      if (connector == null)
      {
        throw new ArgumentNullException("connector");
      }
      if (dataStore == null)
      {
        throw new ArgumentNullException("dataStore");
      }
      connectors.Add(connector);
      connector.MessageReceived += HandleMessage;
      this.dataStore = dataStore;
    }

    /// <summary>
    /// Double-checked lazy lookup under the instance lock: the first caller asks for the computer's
    /// Active Directory domain, and if that throws or gives null it falls back to the environment's
    /// user domain name. The Domain object is disposed once its name has been read.
    /// </summary>
    private String PrimaryDomainName
    {
      get
      {
        if (primaryDomainName == null)
        {
          lock (this)
          {
            if (primaryDomainName == null)
            {
              Domain domain = null;
              try
              {
                log.Debug("Looking up this machine's domain...");
                domain = Domain.GetComputerDomain();
              }
              catch (Exception e)
              {
                log.Warn("Unable to determine this machine's domain.", e);
              }
              if (domain == null)
              {
                primaryDomainName = Environment.UserDomainName;
              }
              else
              {
                using (domain)
                {
                  log.Debug("Computer domain found.  Getting domain entry for domain.");
                  primaryDomainName = domain.Name;
                }
              }
              log.Debug("Domain set to " + primaryDomainName);
            }
          }
        }
        return primaryDomainName;
      }
    }

    /// <summary>
    /// Registering a type a second time logs a warning and overwrites the earlier factory. A null
    /// type fails in ContainsKey, and a null factory fails while the debug message is built.
    /// </summary>
    public void AddHandlerFactory(Type type, IMessageHandlerFactory factory)
    {
      if (handlerFactories.ContainsKey(type))
      {
        log.WarnFormat("Message handler registered more than once: {0}", type.FullName);
      }
      log.DebugFormat("Registering message handler factory: {0} -> {1}", type.AssemblyQualifiedName,
        factory.GetType().AssemblyQualifiedName);
      handlerFactories[type] = factory;
    }

    /// <summary>
    /// Holds the instance lock, so it cannot interleave with StopService. The steps run in a fixed
    /// order: Configure creates the store and caches, the store connects, the settings receive that
    /// store before the coordinator starts, and connectors start last, so messages arrive only
    /// after their dependencies exist. Any failure is logged and rethrown.
    /// </summary>
    public void StartService()
    {
      lock (this)
      {
        try
        {
          log.InfoFormat("Starting DrasaVio Service Core. (v {0})", LanriTra.DrasaVioVersion);
          // Configure builds the connectors and handlers only once per instance. A stop and a later
          // start reuse them rather than building and subscribing them a second time, and build
          // afresh the data store, security, settings and cache coordinator that the stop disposed.
          // The connectors of a Configure that failed are dropped, so its retry does not add them twice.
          int configuredConnectors = connectors.Count;
          try
          {
            Configure();
          }
          catch
          {
            while (connectors.Count > configuredConnectors) connectors.RemoveAt(configuredConnectors);
            throw;
          }
          // Set only after Configure returns, so a failed attempt still runs the one-time
          // connector and handler setup again on retry.
          _configured = true;

          // Prep data store
          StartDataStore();
          StartCache();

          StartConnectors();
          int minWorker, minIoc;
          // Only the worker minimum is raised, to four per processor (8 processors give 32); the
          // I/O completion minimum stays unchanged.
          System.Threading.ThreadPool.GetMinThreads(out minWorker, out minIoc);
          log.DebugFormat("Setting minimum threadpool threads from {0} to {1}", minWorker, 4 * Environment.ProcessorCount);
          System.Threading.ThreadPool.SetMinThreads(4 * Environment.ProcessorCount, minIoc);

          // Everyone gets only ReadPermissions and Synchronize rights on the named mutex; no other
          // rights are granted.
          var rule = new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.ReadPermissions | MutexRights.Synchronize,
            AccessControlType.Allow
          );

          var securitySettings = new MutexSecurity();
          securitySettings.AddAccessRule(rule);

          // Created unowned (false) under the shared name from LanriTra, and the created-new flag
          // is discarded.
          alive = new Mutex(false, LanriTra.SERVICE_MUTEX, out _, securitySettings);

          log.InfoFormat("DrasaVio Service Core Startup Complete.");
        }
        catch (Exception e)
        {
          log.ErrorFormat("Caught exception during service core startup {0}", e.ToString());
          throw;
        }
      }
    }

    /// <summary>
    /// Takes the same lock as StartService. The mutex closes first, and connectors stop before the
    /// cache and store are disposed, so they stop taking requests before those dependencies go
    /// away.
    /// </summary>
    public void StopService()
    {
      lock (this)
      {
        log.InfoFormat("Stopping DrasaVio Service Core.");

        if (alive != null)
        {
          alive.Close();
        }

        StopConnectors();
        StopCache();
        StopDataStore();
      }
    }

    /// <summary>
    /// Policy values, when the policy key exists, are passed to ChainedConfiguration ahead of the
    /// settings-key values. The combined configuration is wrapped in ProtectedConfiguration and
    /// disposed when the method ends.
    /// </summary>
    private void Configure()
    {
      IConfiguration baseConfig;
      var policy = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Melvator Software\DrasaVio", false);
      IConfiguration partitionDefaults = new RegistryConfiguration(
        Registry.LocalMachine.CreateSubKey(SETTINGS_REGISTRY_PATH, RegistryKeyPermissionCheck.ReadSubTree)
      );
      if (policy == null)
      {
        baseConfig = partitionDefaults;
      }
      else
      {
        baseConfig = new ChainedConfiguration(new RegistryConfiguration(policy), partitionDefaults);
      }

      IConfiguration config = new ProtectedConfiguration(baseConfig);

      using (config)
      {
        // Each child of the required Connectors section names a type. Type.GetType with
        // throwOnError loads it, its parameterless constructor creates it, the child configures
        // it, and it is subscribed and added.
        if (!_configured)
        {
          log.Debug("Configuring connectors.");
          using (IConfiguration connectorsConfig = ConfigUtil.GetRequiredChild(config, "Connectors"))
          {
            foreach (IConfiguration childConfig in connectorsConfig.Children)
            {
              String connectorTypeName = childConfig["ConnectorType"];
              log.DebugFormat("Creating connector: {0}", connectorTypeName);
              IConnector connector =
                Activator.CreateInstance(Type.GetType(connectorTypeName, true))
                as IConnector;
              ConfigUtil.Configure(childConfig, connector);
              connector.MessageReceived += HandleMessage;
              connectors.Add(connector);

              childConfig.Dispose();
            }
          }
        }
        if (connectors.Count <= 0)
        {
          log.Warn("No connectors configured.  The DrasaVio service won't be listening for any requests!");
        }

        // A store given to the constructor is kept; the stop disposes and clears the store, so the
        // start after it creates one from the settings.
        if (dataStore == null)
        {
          String dataStoreType = config["DataStore"];
          log.DebugFormat("Creating data store: {0}", dataStoreType);
          dataStore = Activator.CreateInstance(Type.GetType(dataStoreType, true)) as IDataStore;
          // The store is configured from the registry configuration chained with one extra value,
          // CustomLdapSource set to "true".
          IConfiguration dataStoreConfig = new DictionaryConfiguration();
          dataStoreConfig["CustomLdapSource"] = "true";
          ConfigUtil.Configure(new ChainedConfiguration(config, dataStoreConfig), dataStore);
        }

        // Children whose MessageType or FactoryType is an empty string are logged and skipped.
        // Each child is disposed after use.
        if (!_configured)
        {
          log.Debug("Configuring message handlers.");
          foreach (IConfiguration childConfig in config.GetChild("MessageHandlers").Children)
          {
            String requestTypeName = childConfig["MessageType"];
            String factoryTypeName = childConfig["FactoryType"];
            if (requestTypeName != "" && factoryTypeName != "")
            {
              log.DebugFormat("Creating message handler: {0} -> {1}", requestTypeName, factoryTypeName);
              Type requestType = Type.GetType(requestTypeName, true);
              IMessageHandlerFactory factory = Activator.CreateInstance(Type.GetType(factoryTypeName, true)) as IMessageHandlerFactory;
              ConfigUtil.Configure(childConfig, factory);
              AddHandlerFactory(requestType, factory);
            }
            else
            {
              log.DebugFormat("No MessageType or FactoryType under {0}", childConfig.Name);
            }
            childConfig.Dispose();
          }
        }

        log.Debug("Configuring cache.");
        // Security, the settings class named by DSCS and the cache coordinator are created anew on
        // every Configure, because StopCache disposed the earlier ones.
        security = new SddlSecurity();
        String dscsTypeName = config["DSCS"];
        log.DebugFormat("Creating DSCS: {0}", dscsTypeName);
        var dscsType = Type.GetType(dscsTypeName, true);
        settings = Activator.CreateInstance(dscsType) as DataStoreCachingSettingsBase;
        cacheCoordinator = new Melvator.DrasaVio.Settings.CacheCoordinator();
        cacheCoordinator.Configure(config);
        cacheCoordinator.Add(settings as ICacheCoordinated);
        // Registers the static ReconfigureLogging adapter with this instance as its context.
        cacheCoordinator.AddPostProcess(ReconfigureLogging, this);
      }
    }

    /// <summary>
    /// Entry point for connector events. It advances the log context's operation count, dispatches
    /// with a new auth context and, when the effective threshold is at or below Debug, stamps the
    /// reply with the connection and operation IDs. Any exception, including an unregistered
    /// message type, becomes an UnkownFailure reply that quotes the connection ID, so the failure
    /// can be matched to the server log.
    /// </summary>
    private DrasaVioMessage HandleMessage(DrasaVioMessage request)
    {
      DrasaVioMessage ret = null;
      try
      {
        LogContext.IncrementOperation();
        if (request.OperationIds != null) log.DebugFormat("Inbound operation ID: {0}", request.OperationIds.OperationId);

        ret = HandleMessage(request, new MyAuthContext(this));

        if (GlobalSettings.GetEffectiveLogThreshold(settings) <= Level.Debug.Value)
        {
          ret.OperationIds = new DrasaVioOperationIds
          {
            ConnectionId = LogContext.ConnectionId,
            OperationId = LogContext.OperationId
          };
        }
      }
      catch (Exception e)
      {
        String errorId = LogContext.ConnectionId;
        ret = new DrasaVioMessage();
        ret.ErrorMessage = new DrasaVioErrorMessage();
        ret.ErrorMessage.Code = (long)DrasaVioProtocolCodes.UnkownFailure;
        ret.ErrorMessage.Message = String.Format(
          "An unexpected error occurred.  See the server logs for more information. (Error instance ID: {0})",
          errorId
        );
        log.Error("An unexpected exception occurred: " + errorId, e);
      }

      return ret;
    }

    /// <summary>
    /// Shared by the top-level path and MyAuthContext.ProcessMessage, so nested messages reuse the
    /// caller's context and skip the error wrapping and ID stamping. The handler is disposed after
    /// it returns.
    /// </summary>
    private DrasaVioMessage HandleMessage(DrasaVioMessage request, MyAuthContext context)
    {
      using (IMessageHandler handler = CreateMessageHandler(request.MessageType, context))
      {
        log.DebugFormat("Calling {0}.HandleMessage() for request: {1}", handler.GetType().Name, request.MessageType.Name);
        return handler.HandleMessage(request, context);
      }
    }

    /// <summary>
    /// A null or unregistered type throws AuthenticationException; otherwise the factory builds a
    /// new handler bound to the given context on every call.
    /// </summary>
    private IMessageHandler CreateMessageHandler(Type requestType, IAuthContext context)
    {
      if (requestType == null)
      {
        throw new Auth.AuthenticationException("RequestType is required.");
      }
      if (!handlerFactories.ContainsKey(requestType))
      {
        throw new Auth.AuthenticationException("Unhandled request type: " + requestType);
      }
      return handlerFactories[requestType].CreateNewMessageHandler(context);
    }

    /// <summary>
    /// Rethrows at the first failing connector, so StartService fails; connectors that had already
    /// started keep running until StopService.
    /// </summary>
    private void StartConnectors()
    {
      foreach (IConnector connector in connectors)
      {
        try
        {
          log.DebugFormat("Starting connector: {0}", connector.GetType().Name);
          connector.Start();
        }
        catch (Exception e)
        {
          log.Error("Unable to start connector: " + connector.GetType().Name, e);
          throw;
        }
      }
    }

    /// <summary>
    /// Logs each failure and goes on, so one failing connector does not stop the rest from being
    /// stopped.
    /// </summary>
    private void StopConnectors()
    {
      foreach (IConnector connector in connectors)
      {
        try
        {
          log.DebugFormat("Stopping connector: {0}", connector.GetType().Name);
          connector.Stop();
        }
        catch (Exception e)
        {
          log.Error("Unable to stop connector: " + connector.GetType().Name, e);
        }
      }
    }

    private void StartDataStore()
    {
      log.DebugFormat("Starting data store.");
      dataStore.Connect();
    }

    private void StopDataStore()
    {
      DisposeUtil.SafeDispose(dataStore);
      dataStore = null;
    }

    /// <summary>
    /// Must follow StartDataStore, so the settings receive the connected store before the
    /// coordinator starts.
    /// </summary>
    private void StartCache()
    {
      log.Debug("Starting caches.");
      settings.DataStore = dataStore;
      cacheCoordinator.Start();
    }

    /// <summary>
    /// The fields are disposed but not cleared; the next Configure replaces all three.
    /// </summary>
    private void StopCache()
    {
      DisposeUtil.SafeDispose(cacheCoordinator);
      DisposeUtil.SafeDispose(security);
      DisposeUtil.SafeDispose(settings);
    }

    /// <summary>
    /// Reads the parent's fields on each access, so handlers see whatever store, security and
    /// settings are current, including after a restart. Its PrimaryDomainName comes from the flat
    /// name in the settings' domain info, not from the parent's lookup property.
    /// </summary>
    private sealed class MyAuthContext : IAuthContext
    {
      private LanriTraCore parent;

      public MyAuthContext(LanriTraCore parent)
      {
        this.parent = parent;
      }

      public IDataStore DataStore
      {
        get { return parent.dataStore; }
      }

      public ISecurity Security
      {
        get { return parent.security; }
      }

      public String PrimaryDomainName
      {
        get { return parent.settings.GetDomainInfo().DomainNameFlat; }
      }

      public ISettings Settings
      {
        get { return parent.settings; }
      }

      /// <summary>
      /// Lets a handler send a further message through the parent with this same context.
      /// </summary>
      public DrasaVioMessage ProcessMessage(DrasaVioMessage request)
      {
        return parent.HandleMessage(request, this);
      }
    }

    /// <summary>
    /// Static adapter for the post-process callback. The context must be the LanriTraCore
    /// registered in Configure.
    /// </summary>
    public static void ReconfigureLogging(object context, bool notused)
    {
      (context as LanriTraCore).ReconfigureLogging();
    }

    /// <summary>
    /// Carries the two file patterns into the thread-pool sweep, because QueueUserWorkItem passes a
    /// single state object.
    /// </summary>
    public class SweepPaths
    {
      public string From;
      public string To;
      public SweepPaths(string f, string t)
      {
        From = f;
        To = t;
      }
    }

    /// <summary>
    /// The primary, buffer, audit-log and event-log appenders are found by name on the first run
    /// and then reused; the failover appender is looked up again on every run.
    /// </summary>
    private IAppender _primaryReference = null;
    private IAppender _bufferReference = null;
    private IAppender _auditlogReference = null;
    private IAppender _eventlogReference = null;

    /// <summary>
    /// Applies the logging settings only when LanriTra reports no log4net file. It reapplies the
    /// squelch filter and sets the public key on the file appenders. It then turns debug output on
    /// or off according to the effective threshold. Every exception is caught here and written only
    /// to log4net's internal LogLog.
    /// </summary>
    private void ReconfigureLogging()
    {
      try
      {
        if (LanriTra.GetLog4netFile() == null)
        {
          LogLog.Debug(typeof(LanriTraCore), "DrasaVio: No log4net file, parsing partition settings");
          ILoggerRepository rep = LogManager.GetRepository();
          if (rep != null)
          {
            LogLog.Debug(typeof(LanriTraCore), "DrasaVio: have repository");
            int iLevel = GlobalSettings.GetEffectiveLogThreshold(settings);
            LogLog.Debug(typeof(LanriTraCore), "DrasaVio: level = " + iLevel);
            String pUNCLogPath = settings.GetString("UNCLogPath", "");
            String pLogPublicKey = settings.GetString("LogPublicKey", "8091be356a1790f69b3868730e4e57989d9b1f13494133f82f449fb2c9aedd2d");
            if (_primaryReference == null)
            {
              _primaryReference = rep.GetAppenders().Where(appender => appender.Name.Equals("Primary", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            UniqueFileAppender prim = _primaryReference as UniqueFileAppender;
            UniqueFileAppender failover = rep.GetAppenders().Where( appender => appender.Name.Equals("Failover", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() as UniqueFileAppender;
            if (_bufferReference == null)
            {
              _bufferReference = rep.GetAppenders().Where(appender => appender.Name.Equals("Buffer", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            BufferingAppenderSkeleton debug = _bufferReference as BufferingAppenderSkeleton;

            if (_auditlogReference == null)
            {
              _auditlogReference = rep.GetAppenders().Where( appender => appender.Name.Equals("auditlog", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            if (_eventlogReference == null)
            {
              _eventlogReference = rep.GetAppenders().Where( appender => appender.Name.Equals("eventlog", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            Logger rootLogger = (rep as log4net.Repository.Hierarchy.Hierarchy).Root;
            Logger auditLogger = rep.GetLogger("Melvator.DrasaVio.Audit") as Logger;

            AppenderSkeleton as_auditlog = _auditlogReference as AppenderSkeleton;
            // Filters are cleared first, so each run leaves at most the one current squelch filter
            // on each appender.
            if (as_auditlog != null) lock (as_auditlog) as_auditlog.ClearFilters();
            AppenderSkeleton as_eventlog = _eventlogReference as AppenderSkeleton;
            if (as_eventlog != null) lock (as_eventlog) as_eventlog.ClearFilters();

            try
            {
              // An empty value is turned into KeyNotFoundException, so an empty setting also means
              // no filter. The filter drops matching events (AcceptOnMatch false), and the same
              // instance goes on both appenders.
              String squelch = settings.GetString("EventLogSquelchRegex");
              if (squelch.Length == 0) throw new KeyNotFoundException();
              log.DebugFormat("Squelch setting: {0}", squelch);
              var f = new StringMatchFilter();
              f.RegexToMatch = squelch;
              f.AcceptOnMatch = false;
              f.ActivateOptions();
              if (as_auditlog != null) lock (as_auditlog) as_auditlog.AddFilter(f);
              if (as_eventlog != null) lock (as_eventlog) as_eventlog.AddFilter(f);
            }
            catch (KeyNotFoundException)
            {
              // no filter
            }

            // Only a 64-character key is applied; any other length leaves the appenders' keys as
            // they were.
            if (pLogPublicKey.Length == 64) {
              if (prim != null) {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: set public key on primary to " + pLogPublicKey);
                lock (prim) prim.PublicKey = pLogPublicKey;
              }
              if (failover != null)
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: set public key on failover to " + pLogPublicKey);
                lock (failover) failover.PublicKey = pLogPublicKey;
              }
            }

            // log4net level values grow with severity, so a threshold at or below Debug's value
            // turns debug output on.
            if (iLevel <= Level.Debug.Value)
            {
              LogLog.Debug(typeof(LanriTraCore), "DrasaVio: turn on debug outputs");
              if (prim != null)
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: setting primary properties");
                // With UNCLogPath set to D:\Logs, the primary pattern becomes D:\Logs\ followed by
                // the file pattern. An empty UNCLogPath leaves the primary's pattern unchanged.
                String pattern = settings.GetString("LogFilePattern", "%property{log4net:HostName}_%date{yyyy-MM-dd_HH;mm;ss}.elog");
                // set debug file location
                String pathBase = settings.GetString("UNCLogPath", "");
                if (pathBase != "") {
                  String path = pathBase;
                  if (!path.EndsWith("\\")) path += "\\";
                  path += pattern;
                  lock (prim) prim.FilePattern = path;
                }
              }
              else
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: primary is null");
              }
              if (debug != null)
              {
                // Defaults roll the buffer every 3600 seconds or 10000 lines. A non-numeric value
                // throws FormatException, which the outer catch swallows, so the rest of the debug
                // setup is skipped.
                int rollseconds = int.Parse(settings.GetString("DebugFileRollSeconds", "3600"));
                int rolllines = int.Parse(settings.GetString("DebugFileRollLines", "10000"));
                LogLog.Debug(typeof(LanriTraCore), 
                  String.Format("DrasaVio: setting buffer roll {0} seconds {1} lines", 
                    rollseconds, rolllines));
                bool reinit = false;
                lock (debug)
                {
                  var timeEval = debug.Evaluator as TimeEvaluator;
                  // The evaluator is replaced only when its interval differs. The buffer is made
                  // non-lossy, so a full buffer is sent on rather than discarded.
                  if (timeEval == null || timeEval.Interval != rollseconds)
                  {
                    debug.Evaluator = new TimeEvaluator(rollseconds);
                  }
                  debug.Lossy = false;
                  if (debug.BufferSize != rolllines)
                  {
                    // need a reinit
                    reinit = true;
                  }
                }
                // A new buffer size takes effect only through ActivateOptions, so
                // LanriTra.FlushLogs runs first under the appender's lock, then the size is set.
                if (reinit)
                {
                  LogLog.Debug(typeof(LanriTraCore), "Log lines changed. flush first, then re-initialize");
                  lock (debug)
                  {
                    // uses a lock so appender isn't running
                      LanriTra.FlushLogs();
                    // re-initialize with new rolllines
                    debug.BufferSize = rolllines;
                    debug.ActivateOptions();
                  }
                }
                // The root and audit loggers are checked for an appender named Buffer first, so
                // repeated runs do not attach the buffer twice.
                if (rootLogger != null)
                {
                  lock (rootLogger)
                  {
                    if (rootLogger.GetAppender("Buffer") == null)
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Root logger does not have Buffer appender; add");
                      rootLogger.AddAppender(debug);
                    }
                    else
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Root logger already has Buffer appender");
                    }
                  }
                }
                if (auditLogger != null)
                {
                  lock (auditLogger)
                  {
                    if (auditLogger.GetAppender("Buffer") == null)
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Audit logger does not have Buffer appender; add");
                      auditLogger.AddAppender(debug);
                    }
                    else
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Audit logger already has Buffer appender");
                    }
                  }
                }
              }
              else
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: buffer is null");
              }
              // "sweep" failover logs into debug folder
              if (failover != null && failover.FilePattern != null && prim != null && prim.FilePattern != null)
              {
                lock (failover)
                {
                  lock (prim)
                  {
                    System.Threading.ThreadPool.QueueUserWorkItem(SweepFailoverLogs, new SweepPaths(failover.FilePattern, prim.FilePattern));
                  }
                }
              }
            }
            else
            {
              // change threshold back
              LogLog.Debug(typeof(LanriTraCore), "DrasaVio: turn off debug outputs");
              // Outside debug level the buffer sends only on Error-level events, runs lossy, and
              // is detached from the root and audit loggers.
              if (debug != null)
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: setting buffer properties");
                lock (debug)
                {
                  // error threshold, lossy
                  debug.Evaluator = new log4net.Core.LevelEvaluator(Level.Error);
                  debug.Lossy = true;
                }
                if (rootLogger != null)
                {
                  lock (rootLogger)
                  {
                    if (rootLogger.GetAppender("Buffer") != null)
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Root logger has Buffer appender; remove");
                      rootLogger.RemoveAppender(debug);
                    }
                    else
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Root logger doesn't have Buffer appender");
                    }
                  }
                }
                if (auditLogger != null)
                {
                  lock (auditLogger)
                  {
                    if (auditLogger.GetAppender("Buffer") != null)
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Audit logger has Buffer appender; remove");
                      auditLogger.RemoveAppender(debug);
                    }
                    else
                    {
                      LogLog.Debug(typeof(LanriTraCore), "Audit logger doesn't have Buffer appender");
                    }
                  }
                }
              }
              else
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: buffer is null");
              }
              // Resets to null the primary file pattern that debug mode sets.
              if (prim != null)
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: setting primary properties");
                lock (prim)
                {
                  prim.FilePattern = null;
                };
              }
              else
              {
                LogLog.Debug(typeof(LanriTraCore), "DrasaVio: primary is null");
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogLog.Debug(GetType(), "DrasaVio: ERROR unexpected exception : " + ex.ToString());
      }

    }
    /// <summary>
    /// Runs on a thread-pool thread. Both patterns are expanded with log4net's PatternString, and
    /// files in the failover directory that share the expanded name's prefix and extension move
    /// into the expanded primary name's directory. Nothing moves unless both directories exist.
    /// </summary>
    private void SweepFailoverLogs(object data)
    {
      SweepPaths sp = data as SweepPaths;
      string from = new PatternString(sp.From).Format();
      string to = new PatternString(sp.To).Format();
      // split filenames into source and destination directories
      string fromDir = System.IO.Path.GetDirectoryName(from);
      string toDir = System.IO.Path.GetDirectoryName(to);
      // split file name without extension at first _
      string fromBase = System.IO.Path.GetFileNameWithoutExtension(from);
      try
      {
        // The failover file name must contain an underscore; one without ends the sweep in the
        // catch below. "SRV01_x.elog" gives the prefix "SRV01" and the extension ".elog", so every
        // "SRV01_*.elog" file is moved.
        fromBase = fromBase.Substring(0, fromBase.IndexOf('_'));
        // get extension
        string ext = System.IO.Path.GetExtension(from);
        LogLog.Debug(typeof(LanriTraCore), 
          String.Format("DrasaVio: try sweep {0}_*{1} from {2} to {3}", fromBase, ext, fromDir, toDir));
        if (System.IO.Directory.Exists(fromDir) && System.IO.Directory.Exists(toDir))
        {
          var failoverLogs = new System.IO.DirectoryInfo(fromDir);
          foreach (var lf in failoverLogs.GetFiles($"{fromBase}_*{ext}"))
          {
            // A file of the same name in the target makes File.Move throw, which ends the sweep in
            // the catch and leaves the remaining files in place.
            System.IO.File.Move(lf.FullName, toDir + @"\" + lf.Name);
          }
        }
      }
      catch (Exception ex)
      {
        LogLog.Debug(GetType(), ex.Message);
      }
      LogLog.Debug(GetType(), "DrasaVio: exiting sweep");
    }
  }
}
