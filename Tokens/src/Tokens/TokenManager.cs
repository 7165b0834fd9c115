/*
 * A process-wide singleton loads a PKCS#11 library chosen from local settings, lists its tokens
 * and readers, and watches PC/SC readers for card and reader changes. Initialize must run first:
 * it picks or loads the library, starts the monitors and sets the static initialized flag that
 * both listing methods check. GetAvailableTokens groups slots by token serial number, reads each
 * token's ATR and maps it through configured implementation entries to an IToken class. Monitor
 * callbacks set tokensChanged and raise TokensChanged, so the next GetAvailableTokens call
 * rebuilds the cached list instead of returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI81;
using System.Reflection;
using NLog;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using System.IO;
using System.Security.Cryptography;
using PCSC.Monitoring;
using PCSC;
using Tokens.Models.Messages.Internal;
using CommunityToolkit.Mvvm.Messaging;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI81.Factories;
using Tokens.Services;
using Tokens.Implementations;
using Common.Models;
using Common.Helpers;
using Common.Services;

namespace Tokens
{
    public class TokenManager : ITokenManager, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so it is shared through the singleton and stays true across re-initialization;
        /// it is set only at the end of Initialize, after the library and monitors are in place.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Guards creation of the singleton and the whole body of Initialize; GetAvailableTokens
        /// and the monitor callbacks do not take it.
        /// </summary>
        private static readonly object mutex = new object();

        /// <summary>
        /// Cached result of GetAvailableTokens; null until the first build and set back to null by
        /// a repeated Initialize. The same list object is cleared and refilled on rebuild, so
        /// callers holding it see its contents change.
        /// </summary>
        private List<IToken> availableTokens;
        /// <summary>
        /// Set by every card and reader event from the monitors; while true, GetAvailableTokens
        /// rebuilds instead of returning the cache.
        /// </summary>
        private bool tokensChanged = false;
        private static ITokenManager instance;
        /// <summary>
        /// One PC/SC card monitor per reader name; entries are added when readers attach and
        /// cancelled, disposed and removed when they detach.
        /// </summary>
        private Dictionary<string, ISCardMonitor> cardMonitors;
        private IDeviceMonitor deviceMonitor;
        /// <summary>
        /// Null until Initialize, and still null afterwards when no configured library path exists,
        /// in which case both listing methods log an error and return null.
        /// </summary>
        private IPkcs11Library pkcs11Library;


        /// <summary>
        /// Lazily creates the single TokenManager under the mutex; the object is not usable for
        /// listing until Initialize has been called on it.
        /// </summary>
        public static ITokenManager Instance
        {
            get
            {
                lock (mutex)
                {
                    if (instance == null)
                    {
                        instance = new TokenManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Raised from the monitor callbacks on card insert or removal and reader attach or detach,
        /// so handlers run on those monitors' threads.
        /// </summary>
        public event EventHandler TokensChanged;

        public IPkcs11Library GetPkcs11Library()
        {
            return pkcs11Library;
        }

        // To override the default PKCS#11 library you must call Initialize() *before* GetAvailableTokens()
        private TokenManager()
        {
            pkcs11Library = null;
        }

        /// <summary>
        /// Returns the singleton so calls can be chained. Calling it again drops the cached token
        /// list, stops the monitors it held, reloads the library and starts new monitors.
        /// </summary>
        public ITokenManager Initialize(ILocalConfigurationService settings, IPkcs11Library library = null)
        {
            // Holding the mutex for the whole body keeps two concurrent Initialize calls from
            // interleaving the teardown with the monitor start.
            lock (mutex)
            {
                // A repeated call tears down first: dropping the cache forces the next
                // GetAvailableTokens to rebuild, and Dispose cancels the old monitors before new
                // ones are created below.
                if (initialized)
                {
                    Log.Debug("Re-initializing token manager as it was alrady initialized");
                    availableTokens = null;
                    Dispose();
                }

                // Must be set before LoadPKCS11Library, which reads the CK_ULONG width and the
                // library paths from it.
                LocalSettings = settings;
                if (library == null)
                {
                    Log.Debug("Initializing TokenManager using default PKCS#11 library");
                    pkcs11Library = LoadPKCS11Library();
                }
                else
                {
                    Log.Debug("Initializing TokenManager using explicit PKCS#11 library");
                    pkcs11Library = library;
                }

                // Monitors start even when no library was found, so TokensChanged still fires on
                // card and reader events.
                InitializePCSCMonitors();

                initialized = true;
            }

            // Returns the static singleton, so
            // TokenManager.Instance.Initialize(settings).GetAvailableTokens() can be chained.
            return instance;
        }

        /// <summary>
        /// Returns null without loading anything when GetPKCS11LibraryPath finds no existing file;
        /// otherwise loads that file in multi-threaded mode using factories that match the
        /// configured CK_ULONG width.
        /// </summary>
        IPkcs11Library LoadPKCS11Library()
        {
            IPkcs11Library result = null;

            Pkcs11InteropFactories factories = CreatePKCS11InteropFactories();
            string libraryPath = GetPKCS11LibraryPath();
            if (libraryPath != null)
            {
                Log.Debug("Loading PKCS#11 library ({0})", libraryPath);
                result = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);

                // GetParent of the file path gives its folder, e.g. lib\token.dll gives lib; each
                // load appends that folder to PATH again after a semicolon.
                string pkcs11Directory = Directory.GetParent(libraryPath).FullName;

                // Workaround for issues caused by rust libraries (e.g. eidpkcs11.dll) not respecting LoadLibraryEx(..., LOAD_WITH_ALTERED_SEARCH_PATH) calls.
                // Rust libraries internally use Windows LoadLibrary() which does not include directory being loaded as a dependency search path.
                // Solution: the library directory is appended to PATH environment variable for remainder of this process execution.
                // Could also be solved by setting process DllDirectory (what is search order then?)
                Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + pkcs11Directory);
            }

            return result;
        }

        /// <summary>
        /// Uses the 64-bit CK_ULONG factory classes from the HighLevelAPI81 factories when
        /// Use64BitCKULong is set, and the library's default factories otherwise.
        /// </summary>
        Pkcs11InteropFactories CreatePKCS11InteropFactories()
        {
            Pkcs11InteropFactories factories;
            if (LocalSettings.Use64BitCKULong)
            {
                factories = new Pkcs11InteropFactories(
                    pkcs11LibraryFactory: new Pkcs11LibraryFactory(),
                    slotFactory: new SlotFactory(),
                    sessionFactory: new SessionFactory(),
                    objectAttributeFactory: new ObjectAttributeFactory(),
                    objectHandleFactory: new ObjectHandleFactory(),
                    mechanismFactory: new MechanismFactory(),
                    mechanismParamsFactory: new MechanismParamsFactory() // These must be changed if any of the classes in 32-bit layout expects some other classes
                    );
                Log.Debug("Initialized Pkcs11InteropFactories with support for 64-bit CK_ULONG");
            }
            else
            {
                factories = new Pkcs11InteropFactories();
                Log.Debug("Initialized default Pkcs11InteropFactories");
            }

            return factories;
        }

        /// <summary>
        /// Returns the first configured path that exists, or null when none exists.
        /// </summary>
        string GetPKCS11LibraryPath()
        {
            string localPathDefinedInApp = null;
            // Paths are tried in configured order and the loop stops at the first existing file;
            // the variable is reset to null after each miss, so it ends null when none exists.
            // Example: paths [a, b] with only b on disk returns b, and an empty list returns null.
            foreach (string path in LocalSettings.Pkcs11LibraryPaths)
            {
                localPathDefinedInApp = path;
                Log.Debug("Checking PKCS#11 library path: {0}", path);
                if (File.Exists(localPathDefinedInApp))
                {
                    break;
                }
                localPathDefinedInApp = null;
            }

            Log.Debug("Returning PKCS#11 library path: {0}", localPathDefinedInApp);
            return localPathDefinedInApp;
        }

        public ILocalConfigurationService LocalSettings { get; private set; }

        /// <summary>
        /// Public relay that re-raises TokensChanged with the manager as sender, whereas the
        /// monitor callbacks below pass the monitor's sender through.
        /// </summary>
        public void EventHandler(object sender, EventArgs args)
        {
            TokensChanged?.Invoke(this, args);
        }

        public List<IToken> GetAvailableTokens(bool refresh = false)
        {
            // Order of checks matters: calling before Initialize throws, while an initialized
            // manager without a library returns null rather than an empty list.
            if (!initialized)
            {
                throw new InvalidOperationException("Token manager has not been initialized");
            }

            if (pkcs11Library == null)
            {
                Log.Error("No PKCS#11 library available, cannot get available tokens.");
                return null;
            }

            // The cache is reused only when a list exists, no monitor event has set tokensChanged
            // and the caller did not pass refresh.
            if (availableTokens == null || tokensChanged || refresh)
            {
                // Clearing rather than replacing keeps the list instance that earlier callers
                // received.
                if (availableTokens != null)
                {
                    availableTokens.Clear();
                }
                else
                {
                    availableTokens = new List<IToken>();
                }

                try
                {
                    Log.Debug("Getting available tokens (tokensChanged={0}, refresh={1})", tokensChanged, refresh);

                    Dictionary<string, List<ISlot>> validSlots = new Dictionary<string, List<ISlot>>(); // List of valid token slots
                    Dictionary<string, string> slotSerialNumbersToATRs = new Dictionary<string, string>(); // List of token types for each valid slot

                    // Iterate over all slots on p11 library to get all valid tokens
                    foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Per-slot failures are caught here so one faulty slot does not hide the
                        // others; a Pkcs11Exception while reading token or slot info skips only
                        // that slot.
                        try
                        {
                            if (slot.GetTokenInfo().TokenFlags.TokenInitialized)
                            {
                                // Slots are grouped by token serial number because one token can
                                // expose several slots; e.g. two slots reporting serial 1234 land
                                // in one list and produce one IToken.
                                string serialNumber = slot.GetTokenInfo().SerialNumber;
                                if (validSlots.ContainsKey(serialNumber))
                                {
                                    validSlots[serialNumber].Add(slot);
                                }
                                else  //first time to find a slot with a token with this serial number
                                {
                                    validSlots.Add(serialNumber, new List<ISlot> { slot });
                                    // The ATR is read only through the first slot seen for a
                                    // serial; GetATR returns null on failure instead of throwing,
                                    // and that null is stored as the ATR.
                                    slotSerialNumbersToATRs.Add(serialNumber, GetATR(slot.GetSlotInfo().SlotDescription));
                                }
                            }
                            else
                            {
                                Log.Debug("Skipping uninitialized token found in slot: {0}", slot.SlotId);
                            }
                        }
                        catch (Pkcs11Exception e)
                        {
                            Log.Debug("Skipping invalid token found in slot: {0} ({1})", slot.SlotId, e.Message);
                        }
                    }

                    // Second pass: each serial becomes one IToken chosen by its ATR and
                    // initialized with all of its slots in discovery order.
                    foreach (string serialNumber in validSlots.Keys)
                    {
                        try
                        {
                            IToken token = CreateToken(slotSerialNumbersToATRs[serialNumber]);

                            List<ISlot> slots = validSlots[serialNumber];
                            token.Init(slots);
                            availableTokens.Add(token);
                            Log.Debug("Added new available token (S/N: {0}, ATR: {1}, Implementation: {2}", serialNumber, slotSerialNumbersToATRs[serialNumber], token.GetType().FullName);
                        }
                        catch (TokenException ex)
                        {
                            // A token that cannot be matched or initialized is logged and left
                            // out, while the other tokens are still added.
                            Log.Error("Could not initialize token with serialnumber: {0} ({1})", serialNumber, ex.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A TokenException passes through unchanged; any other exception, such as
                    // GetSlotList failing, ends the rebuild and is wrapped with the original kept
                    // as inner exception.
                    if (e is TokenException)
                    {
                        throw e;
                    }
                    else
                    {
                        throw new TokenException("Error during call to GetAvailableTokens: " + e.Message, e);
                    }
                }
            }
            else
            {
                Log.Debug("Returning cached list of available tokens");
            }

            return availableTokens;
        }

        /// <summary>
        /// Takes a slot description and uses it as the PC/SC reader name, returning the card's ATR
        /// as a hex string or null.
        /// </summary>
        string GetATR(string readerName)
        {
            string returnResult = null;
            try
            {
                Log.Debug("Reading ATR from card reader: {0}", readerName);
                // Slots whose description starts with the soft token's reader name get the fixed
                // SoftToken.ATR without touching PC/SC.
                if (!readerName.StartsWith(SoftToken.ReaderName))
                {
                    // Connects in shared mode with any protocol so other applications can keep
                    // using the card; the context and reader are released when the using blocks
                    // end.
                    using (ISCardContext context = ContextFactory.Instance.Establish(SCardScope.System))
                    {
                        using (ICardReader reader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
                        {
                            returnResult = HexHelper.ToHexString(reader.GetAttrib(SCardAttribute.AtrString));
                        }
                    }
                }
                else
                {
                    returnResult = SoftToken.ATR;
                }
                Log.Debug("ATR read from card reader: {0}", returnResult);
            }
            catch (Exception e)
            {
                // Any failure, including a null reader name, is logged here and yields null.
                Log.Error("Failed to read ATR from card reader ({0}): {1}", readerName, e.Message);
            }

            return returnResult;
        }

        /// <summary>
        /// Each TokenImplementations entry is split on semicolons into ATR, assembly and class;
        /// entries without exactly three parts are ignored. Every entry is checked, so when several
        /// ATRs match, the last matching entry wins.
        /// </summary>
        private IToken CreateToken(string atr)
        {
            IToken token = null;


            foreach (String config in LocalSettings.TokenImplementations)
            {
                string[] parms = config.Split(';');
                if (parms.Length == 3)
                {
                    string configAtr = parms[0];
                    string implAssemblyName = parms[1];
                    string implClassName = parms[2];

                    if (HexHelper.AreEqual(atr, configAtr))
                    {
                        // The class name is resolved in the assembly that holds TokenManager, and
                        // Activator.CreateInstance needs the type to have a public parameterless
                        // constructor.
                        token = (IToken)Activator.CreateInstance(typeof(TokenManager).Assembly.GetType(implClassName));
                    }
                }
            }

            // No matching entry throws TokenException, which GetAvailableTokens catches per token
            // and logs.
            if (token == null)
            {
                throw new TokenException(
                    String.Format("Could not create implementation of token with ATR: {0}", atr));
            }

            return token;
        }
        public bool IsInitialized()
        {
            return initialized;
        }
        /// <summary>
        /// Releases only the PC/SC monitors, cancelling each before disposing it and clearing the
        /// references so a second call does nothing; Initialize also calls it before creating new
        /// monitors.
        /// </summary>
        public void Dispose()
        {
            // Cancel current card monitors
            if (cardMonitors != null)
            {
                foreach (var cardMonitor in cardMonitors)
                {
                    cardMonitor.Value.Cancel();
                    cardMonitor.Value.Dispose();
                }
                cardMonitors = null;
            }

            // Cancel device monitor
            if (deviceMonitor != null)
            {
                deviceMonitor.Cancel();
                deviceMonitor.Dispose();
                deviceMonitor = null;
            }
        }

        /// <summary>
        /// Runs on the card monitor's thread; the sleep delays both the flag and the event, so a
        /// handler that calls GetAvailableTokens right away sees the new card. The sender passed on
        /// is the monitor, and exceptions from handlers are logged rather than thrown back into the
        /// monitor.
        /// </summary>
        private void OnCardInserted(object sender, CardEventArgs args)
        {
            try
            {
                Log.Debug("Card inserted (ATR={0})", HexHelper.ToHexString(args.Atr));
                // Pause a bit so that the card is considered usuable by p11 and token init will succeed.
                // Cards just inserted in a card reader can be considered unusable for a few ms according to PCSC spec.
                System.Threading.Thread.Sleep(50);
                tokensChanged = true;
                TokensChanged?.Invoke(sender, args);
            }
            catch (Exception e)
            {
                Log.Error("Error while processing OnCardInserted: {0}", e.Message);
            }
        }

        /// <summary>
        /// Mirrors OnCardInserted for removal, including the 50 ms delay and the logging of handler
        /// exceptions.
        /// </summary>
        private void OnCardRemoved(object sender, CardEventArgs args)
        {
            try
            {
                Log.Debug("Card removed");
                // Pause a bit so that the card is considered unusuable by p11 and token init will fail.
                // Cards just inserted in a card reader can be considered unusable for a few ms according to PCSC spec.
                System.Threading.Thread.Sleep(50);
                tokensChanged = true;
                TokensChanged?.Invoke(sender, args);
            }
            catch (Exception e)
            {
                Log.Error("Error while processing OnCardRemoved: {0}", e.Message);
            }
        }

        /// <summary>
        /// Unlike the card handlers, the reader handlers neither wait nor catch exceptions from
        /// TokensChanged handlers.
        /// </summary>
        private void OnCardReaderInserted(object sender, DeviceChangeEventArgs args)
        {
            tokensChanged = true;
            TokensChanged?.Invoke(sender, args);
        }

        private void OnCardReaderRemoved(object sender, DeviceChangeEventArgs args)
        {
            tokensChanged = true;
            TokensChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Starts one card monitor for each reader present now, keyed by reader name, then a device
        /// monitor that keeps that map in step as readers come and go. All use system scope, and
        /// the context used to list readers is released once the monitors are started.
        /// </summary>
        private void InitializePCSCMonitors()
        {
            IContextFactory contextFactory = ContextFactory.Instance;
            IDeviceMonitorFactory deviceMonitorFactory = DeviceMonitorFactory.Instance;
            cardMonitors = new Dictionary<string, ISCardMonitor>();

            using (ISCardContext context = contextFactory.Establish(SCardScope.System))
            {
                foreach (string readerName in context.GetReaders())
                {
                    ISCardMonitor monitor = new SCardMonitor(contextFactory, SCardScope.System);
                    monitor.CardInserted += new CardInsertedEvent(OnCardInserted);
                    monitor.CardRemoved += new CardRemovedEvent(OnCardRemoved);
                    monitor.Start(readerName);
                    cardMonitors.Add(readerName, monitor);
                }
            }

            deviceMonitor = deviceMonitorFactory.Create(SCardScope.System);
            // Within one status change, detached readers are handled before attached ones, and
            // TokensChanged is raised once for each non-empty group.
            deviceMonitor.StatusChanged += new DeviceChangeEvent(delegate (object sender, DeviceChangeEventArgs args)
            {
                if (args.DetachedReaders.Any())
                {
                    foreach (var readerName in args.DetachedReaders)
                    {
                        // Only readers that have a monitor are touched; unknown names are ignored.
                        if (cardMonitors.ContainsKey(readerName))
                        {
                            cardMonitors[readerName].Cancel();
                            cardMonitors[readerName].Dispose();
                            cardMonitors.Remove(readerName);
                        }
                    }
                    OnCardReaderRemoved(sender, args);
                }

                if (args.AttachedReaders.Any())
                {
                    foreach (var readerName in args.AttachedReaders)
                    {
                        ISCardMonitor monitor = new SCardMonitor(contextFactory, SCardScope.System);
                        monitor.CardInserted += new CardInsertedEvent(OnCardInserted);
                        monitor.CardRemoved += new CardRemovedEvent(OnCardRemoved);
                        monitor.Start(readerName);
                        // Dictionary.Add requires that the reader name is not already a key, so
                        // each reader name maps to one monitor.
                        cardMonitors.Add(readerName, monitor);
                    }
                    OnCardReaderInserted(sender, args);
                }
            });

            deviceMonitor.Start();
        }

        /// <summary>
        /// Lists readers as seen through PKCS#11 slots rather than PC/SC, one ReaderInfo per
        /// distinct slot description; withTokenPresent narrows the slot query to slots holding a
        /// token. It reads the cached token list without refreshing it.
        /// </summary>
        public List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Token manager has not been initialized");
            }

            if (pkcs11Library == null)
            {
                Log.Error("No PKCS#11 library available, cannot get available slots.");
                return null;
            }

            SlotsType slotType = withTokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent;

            Dictionary<string, ISlot> hardwareSlots = new Dictionary<string, ISlot>();
            foreach (ISlot slot in pkcs11Library.GetSlotList(slotType))
            {
                try
                {
                    ISlotInfo si = slot.GetSlotInfo();
                    if (si == null)
                    {
                        Log.Debug("Skipping invalid slot ({0})", slot.SlotId);
                        continue;
                    }

                    // Skip software slots provided by some PKCS#11 implementations (OpenSC)
                    if (!si.SlotFlags.HardwareSlot && !si.SlotDescription.StartsWith(SoftToken.ReaderName))
                    {
                        Log.Debug("Skipping non-hardware slot ({0}): {1}", slot.SlotId, si.SlotDescription);
                        continue;
                    }

                    // Reading token info here makes a slot whose token cannot be read throw and be
                    // skipped by the catch below.
                    if (si.SlotFlags.TokenPresent)
                    {
                        ITokenInfo ti = slot.GetTokenInfo();
                    }

                    // Slots are deduplicated by description and the first slot per reader is kept,
                    // e.g. two slots both described as Reader 0 yield one entry.
                    string key = slot.GetSlotInfo().SlotDescription;
                    if (!hardwareSlots.ContainsKey(key))
                    {
                        hardwareSlots.Add(key, slot);
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("Skipping unrecognized slot: {0} ({1})", slot.SlotId, e.Message);
                }
            }

            List<ReaderInfo> list = new List<ReaderInfo>();
            foreach (ISlot slot in hardwareSlots.Values)
            {
                bool hasToken = slot.GetSlotInfo().SlotFlags.TokenPresent;
                // Defaults to the PKCS#11 token serial number, or null for a reader without a
                // token.
                string tokenId = hasToken ? slot.GetTokenInfo().SerialNumber : null;
                // If the token is an initialized card we want to get the correct card number instead of the serial number.
                // In the rare case where we have 2 cards inside the reader, for now we will get the serialnumber of the first card. 
                foreach (IToken tempToken in availableTokens ?? new List<IToken>())
                {
                    // A cached token whose authentication slot is this slot replaces the id with
                    // its own serial number, and if several match the last one wins; before the
                    // first GetAvailableTokens call the cache is null and nothing is replaced.
                    if (tempToken.GetTokenSlots()[PinType.Authentication].SlotId == slot.SlotId)
                    {
                        tokenId = tempToken.GetSerialNumber();
                    }
                }

                // Type is always Card, and ReaderId is the slot description, the same text GetATR
                // uses as the PC/SC reader name.
                ReaderInfo info = new ReaderInfo
                {
                    ReaderId = slot.GetSlotInfo().SlotDescription,
                    HasToken = hasToken,
                    Type = ReaderType.Card,
                    TokenId = tokenId
                };
                list.Add(info);
            }

            return list;
        }
    }
}
