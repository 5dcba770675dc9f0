/*
 * Application-wide singleton that ties the main form and document view to a server connection, a
 * local replica folder tree under the common application data folder, the substation catalog and
 * per-user settings. Initialize resolves paths, opens the connection, takes the file-share handle,
 * creates folders, attempts an edit grab and loads user settings. OnMainFormLoad then wires in the
 * view and ends with ReloadAllData, which sets the loaded flag that gates the save and check
 * methods. The two CheckNewData variants download incoming files into the replica folder, merge
 * them into the substation collection, save, then delete the server and local copies. Dispose
 * saves settings, closes the connection and releases the grab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Northwoods.Go;
using QUANOVAN.Soldario.TmsClient.Misc;
using QUANOVAN.Soldario.TmsClient.Wraps;
using QUANOVAN.Soldario.Util;
using QUANOVAN.Soldario.Util.Async;
using QUANOVAN.Soldario.Util.Events;
using QUANOVAN.Soldario.WinForms;
using TallaNix.Forms;
using TallaNix.Io;
using TallaNix.Model;
using TallaNix.Model.Canvas;
using TallaNix.Ui.Canvas;

namespace TallaNix
{
    /// <summary>
    /// Instance is assigned in the constructor, so each new construction replaces the instance that
    /// static callers reach.
    /// </summary>
    public class AppInfrastructure : IDisposable
    {
        protected static readonly object LockThis = new object();

        private bool _disposed;

        private MainForm _mainForm;
        private DocView _docView;

        /// <summary>
        /// Handle from Tmconn.tmcGetCfsHandle for the open connection; zero makes Initialize throw.
        /// It is passed to the CfShare transfer, lookup and delete calls below, while the grab
        /// calls use ServerIdentity instead.
        /// </summary>
        private uint _cfsConnid;
        /// <summary>
        /// Stays null in offline test mode, so Dispose releases a grab only when Initialize took
        /// the online path.
        /// </summary>
        private string _grabClient;

        private CommandLineArgs _commandLineArgs;

        /// <summary>
        /// Modified flag for state kept outside the document; IsModified ORs it with the document's
        /// own flag.
        /// </summary>
        private bool _isExtraModified;

        private TmsConnection _tmsConnection;
        private SubstationCollection _substationCollection;

        private readonly VoltageCollection _voltageCollection = new VoltageCollection();

        #region	Singleton
        private static AppInfrastructure _instance;
        public static AppInfrastructure Instance {
            get { return _instance; }
            private set { _instance = value; }
        }

        /// <summary>
        /// Saved, forced to false and restored in a finally block around each document load.
        /// </summary>
        private static bool _inUserMode;
        public static bool InUserMode {
            get { return _inUserMode; }
            set { _inUserMode = value; }
        }

        /// <summary>
        /// Set to true in DoReloadNonUI and reset in DoReloadFinally.
        /// </summary>
        private static bool _inModelLoading;
        public static bool InModelLoading {
            get { return _inModelLoading; }
            set { _inModelLoading = value; }
        }

        /// <summary>
        /// Guards Reload against re-entry; set there and cleared only by DoReloadFinally.
        /// </summary>
        private static bool _inOperation;
        public static bool InOperation {
            get { return _inOperation; }
            private set { _inOperation = value; }
        }
        #endregion

        internal CommandLineArgs CommandLineArgs {
            get { return _commandLineArgs; }
        }

        private UserSettings _userSettings;
        public UserSettings UserSettings {
            get { return _userSettings; }
            private set { _userSettings = value; }
        }

        private float _dpiX;
        public float DpiX {
            get { return _dpiX; }
            set { _dpiX = value; }
        }

        /// <summary>
        /// Initialize sets this to true so the first GetTmsConnection connects; EnsureTmsConnection
        /// clears it only after a successful connect, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private bool _needReconnect;

        public bool NeedReconnect {
            get { return _needReconnect; }
            set { _needReconnect = value; }
        }

        private string _serverIdentity;
        public string ServerIdentity {
            get { return _serverIdentity; }
            private set { _serverIdentity = value; }
        }

        private string _tmsName;
        public string TmsName {
            get { return _tmsName; }
            private set { _tmsName = value; }
        }

        public bool MessagesDisabled { get; set; }
        public bool IsTest001 { get; set; }

        public SubstationCollection SubstationCollection {
            get { return _substationCollection; }
        }

        public VoltageCollection VoltageCollection {
            get { return _voltageCollection; }
        }

        public MainForm MainForm {
            get { return _mainForm; }
        }

        public DocView DocView {
            get { return _docView; }
        }

        /// <summary>
        /// Dereferences _docView, which stays null until OnMainFormLoad, so this and every
        /// modified-flag member that calls it throw before then.
        /// </summary>
        public Doc GetDoc() {
            return _docView.Doc;
        }

        private CheckpointManager _checkpointManager;
        public CheckpointManager CheckpointManager {
            get { return _checkpointManager; }
            private set { _checkpointManager = value; }
        }

        private string _binDir;
        public string BinDir {
            get { return _binDir; }
            private set { _binDir = value; }
        }

        /// <summary>
        /// The folder that holds the data folder: the common application data folder.
        /// </summary>
        internal static string DataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private string _ifaceDataPath;
        public string IfaceDataPath {
            get { return _ifaceDataPath; }
            private set { _ifaceDataPath = value; }
        }

        public string GetSettingsPath() {
            return Path.Combine(IfaceDataPath, "Settings");
        }

        public string GetReplicaTmsPath() {
            // With ServerIdentity S1 and TmsName T1 this gives
            // IfaceDataPath\Servers\S1\TM_SERVER\T1, the deepest folder created by
            // EnsureInitialDirectories.
            return Path.Combine(IfaceDataPath, string.Format(@"Servers\{0}\TM_SERVER\{1}", ServerIdentity, TmsName));
        }

        public string GetReplicaTmsPath(string relativePath) {
            return Path.Combine(GetReplicaTmsPath(), relativePath);
        }

        /// <summary>
        /// Shares its tail with the replica path, so appending the same file name gives both the
        /// server-side name (TM_SERVER\T1\name) and the local copy.
        /// </summary>
        public string GetServerRelativeTmsPath() {
            return string.Format(@"TM_SERVER\{0}", TmsName);
        }

        public string GetServerRelativeTmsPath(string relativePath) {
            return Path.Combine(GetServerRelativeTmsPath(), relativePath);
        }

        /// <summary>
        /// In offline test mode, incoming files are read straight from the interface data folder
        /// rather than a replica subfolder.
        /// </summary>
        public string GetOfflinePath() {
            return IfaceDataPath;
        }

        private string _currentUserString;
        public string CurrentUserString {
            get {
                if (_currentUserString == null) {
                    _currentUserString = CfShare.GetUserName();
                    if (string.IsNullOrEmpty(_currentUserString))
                        _currentUserString = !string.IsNullOrEmpty(Environment.UserDomainName)
                                           ? string.Format(@"{0}\{1}", Environment.UserDomainName, Environment.UserName)
                                           : Environment.UserName;
                }
                return _currentUserString;
            }
        }

        private IGoPort _memPort;

        public IGoPort MemPort {
            get { return _memPort; }
            set { _memPort = value; }
        }

        #region	events
        /// <summary>
        /// Raised from OnShortTick at most once per idle period.
        /// </summary>
        public event EventHandler UiTick;
        /// <summary>
        /// Raised by Reload after InOperation is set, before the reload work starts.
        /// </summary>
        public event EventHandler Reset;
        public EventManager<object, object> CompositionUpdate { get; private set; }
        public EventManager<object, object> SettingsChanged { get; private set; }

        public EventManager<object, object> UserSettingsChanged { get; private set; }
        #endregion

        #region	Construction
        /// <summary>
        /// Default UserSettings set here are kept unless LoadUserSettings finds a saved file during
        /// Initialize.
        /// </summary>
        public AppInfrastructure()
        {
            Instance = this;

            CompositionUpdate = new EventManager<object, object>(true);
            SettingsChanged = new EventManager<object, object>(false);
            UserSettingsChanged = new EventManager<object, object>(false);

            UserSettings = new UserSettings();

            IsTest001 = true;
        }
        #endregion

        #region	Document and Schemes

        #region	modified
        public bool IsModified {
            get { return IsExtraModified || IsDocModified; }
        }

        /// <summary>
        /// Goes through the IsExtraModified setter, so the main form's tools refresh if that flag
        /// actually changes.
        /// </summary>
        public void ClearModified() {
            IsExtraModified = false;
            GetDoc().ForceModifiedToFalse();
        }

        public bool IsDocModified {
            get { return GetDoc().IsModified; }
            // Forces the document's flag in either direction rather than deriving it from document
            // content.
            set {
                if (value)
                    GetDoc().ForceModifiedToTrue();
                else
                    GetDoc().ForceModifiedToFalse();
            }
        }

        public bool IsExtraModified {
            get { return _isExtraModified; }
            set {
                // The early return skips redundant UpdateTools calls; a real change before
                // OnMainFormLoad would fail because _mainForm is still null.
                if (_isExtraModified == value) return;
                _isExtraModified = value;
                _mainForm.UpdateTools();
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Order matters: ServerIdentity and TmsName must be set before folders are created from
        /// them, and the Settings folder must exist before user settings are read or later written.
        /// </summary>
        internal void Initialize(CommandLineArgs commandLineArgs) {
            _commandLineArgs = commandLineArgs;
            Utils.ConsoleWriteLine("Initialize beg");

            BinDir = AppDomain.CurrentDomain.BaseDirectory;

            IfaceDataPath = Path.Combine(DataRoot, "InterfaceQUANOVAN");

            if (!Program.IsOfflineTest) {
                ServerIdentity = commandLineArgs.Server;
                TmsName = commandLineArgs.TmServer;

                _tmsConnection = new TmsConnection { Pipe = commandLineArgs.ConnectionString };
                NeedReconnect = true;

                // The GetTmsConnection call connects because NeedReconnect was just set; a connect
                // failure surfaces as the wrapped exception from EnsureTmsConnection.
                _cfsConnid = Tmconn.tmcGetCfsHandle(GetTmsConnection().Cid);
                if (_cfsConnid == 0)
                    throw new Exception(string.Format("Нет соединения с сервером {0}", _commandLineArgs.ConnectionString));

                EnsureInitialDirectories();
                EnsureInitialFiles();

                // Other users holding the topology file are shown; the grab is released in Dispose.
                IList<string> holders;
                if (!CfShare.TryEditGrab(ServerIdentity, GetGrabTarget(), CurrentUserString, out holders))
                    MessageBoxUtils.ShowList((System.Collections.IList)holders, "Схема уже открыта для редактирования:");
                // Recorded whether or not the grab succeeded; Dispose releases the grab under this
                // name.
                _grabClient = CurrentUserString;
            }
            else {
                EnsureInitialDirectories();
            }

            LoadUserSettings();

            _voltageCollection.AutoComplete();

            RegisterNames();
        }

        /// <summary>
        /// Display names for LineType values used by the enum translator; None maps to an empty
        /// string.
        /// </summary>
        private void RegisterNames() {
            var enumTranslator = EnumTranslator.Instance;
            enumTranslator.Register(LineType.None, "");
            enumTranslator.Register(LineType.Air, "Воздушная линия");
            enumTranslator.Register(LineType.Cable, "Кабельная линия");
        }

        /// <summary>
        /// Server-relative path of the topology file, e.g. TM_SERVER\T1\Topology.xml for TmsName
        /// T1; the same string is used to take and release the grab.
        /// </summary>
        private string GetGrabTarget() {
            return string.Format(@"TM_SERVER\{0}\Topology.xml", TmsName);
        }

        /// <summary>
        /// Folders are created one level at a time, parent first, because Win32 CreateDirectory
        /// makes only the last component; each uses the security attributes from CfShare.cfsSAEO.
        /// Offline test mode stops after the Settings folder.
        /// </summary>
        private void EnsureInitialDirectories() {
            Win32.CreateDirectory(IfaceDataPath, CfShare.cfsSAEO());

            Win32.CreateDirectory(GetSettingsPath(), CfShare.cfsSAEO());

            if (Program.IsOfflineTest)
                return;

            var servers = Path.Combine(IfaceDataPath, "Servers");
            Win32.CreateDirectory(servers, CfShare.cfsSAEO());

            var server = Path.Combine(servers, ServerIdentity);
            Win32.CreateDirectory(server, CfShare.cfsSAEO());

            var tmsPath = Path.Combine(server, "TM_SERVER");
            Win32.CreateDirectory(tmsPath, CfShare.cfsSAEO());

            var tmPath = Path.Combine(tmsPath, TmsName);
            Win32.CreateDirectory(tmPath, CfShare.cfsSAEO());
        }

        private void EnsureInitialFiles() {
        }

        public TmsConnection GetTmsConnection() {
            if (NeedReconnect)
                EnsureTmsConnection();
            return _tmsConnection;
        }

        /// <summary>
        /// Any connect failure is rethrown with a message naming the connection string, with the
        /// original kept as the inner exception; NeedReconnect stays true in that case.
        /// </summary>
        public TmsConnection EnsureTmsConnection() {
            try {
                _tmsConnection.EnsureConnected();
            }
            catch (Exception x) {
                throw new Exception(string.Format("Нет соединения с сервером {0}", _commandLineArgs.ConnectionString), x);
            }
            NeedReconnect = false;
            return _tmsConnection;
        }

        /// <summary>
        /// The view must be stored first because ApplyUserSettings and CheckpointManager read it;
        /// the listener re-applies the grid on every UserSettingsChanged, and ReloadAllData loads
        /// the document and sets _loaded.
        /// </summary>
        public void OnMainFormLoad(MainForm mainForm) {

            _mainForm = mainForm;
            _docView = mainForm.DocView;

            ApplyUserSettings();

            UserSettingsChanged.AddListener((x1, x2) => ApplyUserSettings());

            CheckpointManager = new CheckpointManager(_docView);

            ReloadAllData();
        }

        /// <summary>
        /// Only grid style, origin and cell size come from settings; drag snapping is always set to
        /// Jump.
        /// </summary>
        private void ApplyUserSettings() {
            var grid = DocView.BackgroundGrid;
            grid.Style = UserSettings.GridStyle;
            grid.SnapDrag = GoViewSnapStyle.Jump;
            grid.Origin = UserSettings.GridOrigin;
            grid.CellSize = UserSettings.GridCellSize;
        }

        private void DoLoad() {
            InModelLoading = true;
            InModelLoading = false;
            // Each idle period arms _orderTick through OnIdle.
            Application.Idle += OnIdle;
        }

        /// <summary>
        /// The flag is cleared before raising, so several timer ticks between two idle periods
        /// produce a single UiTick; copying the delegate to a local keeps the null check and the
        /// call consistent.
        /// </summary>
        private void OnShortTick(object sender, EventArgs e) {
            if (!_orderTick)
                return;
            _orderTick = false;

            EventHandler eh = UiTick;
            if (eh != null)
                eh(sender, e);
        }

        private bool _orderTick;

        private void OnIdle(object sender, EventArgs args) {
            _orderTick = true;
        }

        private bool _loaded;

        /// <summary>
        /// Returns at once while an operation runs. DoReloadNonUI's error path and DoReloadUI both
        /// run DoReloadFinally on the main form's thread, which clears InOperation so later Reload
        /// calls can proceed.
        /// </summary>
        public void Reload(bool full) {
            if (InOperation)
                return;
            InOperation = true;
            OnReset();
            new Invoker1X<bool>(DoReloadNonUI, DoReloadUI).Start(full);
        }

        /// <summary>
        /// Runs on the main form's thread because ClearModified can call UpdateTools on the form.
        /// </summary>
        private void DoReloadFinally() {
            InOperation = false;
            InModelLoading = false;
            ClearModified();
        }

        private void DoReloadNonUI(bool full) {
            try {
                EnsureInitialFiles();
                InModelLoading = true;
            }
            catch (Exception) {
                // Invoke blocks until the state is reset, so InOperation is already cleared when
                // the exception is rethrown.
                MainForm.Invoke(new MethodInvoker(DoReloadFinally));
                throw;
            }
        }

        private void DoReloadUI(bool full) {
            ControlFns.Invoke<bool>(MainForm, DoReloadUIImpl, full);
        }

        private void DoReloadUIImpl(bool full) {
            DoReloadFinally();
        }

        private void OnReset() {
            EventHandler eh = Reset;
            if (eh != null) eh(null, EventArgs.Empty);
        }

        public void NextColorScheme() {
            DocSettings.NextColorScheme();
            DocView.ApplyDocSettings(false);
        }

        /// <summary>
        /// Both timestamps are rounded with SetToDosTime before comparing, so differences below DOS
        /// time resolution do not trigger a download. If the server time cannot be read and the
        /// file is reported missing, the local copy is deleted; other read failures leave it
        /// untouched, with fileNotFound telling the caller which case occurred.
        /// </summary>
        internal void EnsureReplicaFile(string serverFilePath, string localFilePath, out bool fileNotFound) {
            Win32.FILETIME serverFileTime;
            if (!CfShare.TryGetFileTime(_cfsConnid, serverFilePath, out serverFileTime, out fileNotFound)) {
                if (fileNotFound) {
                    File.Delete(localFilePath);
                }
            }
            else {
                serverFileTime.SetToDosTime();
                Win32.FILETIME ft = (Win32.FILETIME) File.GetLastWriteTime(localFilePath).ToFileTime();
                ft.SetToDosTime();
                if (ft.CompareTo(serverFileTime) == 0)
                    return;
                if (!CfShare.TryGetFile(_cfsConnid, serverFilePath, localFilePath, 2000u))
                    throw new Exception("ERROR CfShare.TryGetFile");
                var sTime = DateTime.FromFileTime((long) serverFileTime);
                // Stamping the local copy with the server's rounded time makes the next call see
                // equal times and skip the download.
                File.SetLastWriteTime(localFilePath, sTime);
            }
        }

        /// <summary>
        /// Reports failure by returning false instead of throwing; the CheckNewData methods ignore
        /// the result, so a file that fails to download is simply not picked up locally.
        /// </summary>
        internal bool TryGetServerFile(string serverFilePath, string localFilePath) {
            return CfShare.TryGetFile(_cfsConnid, serverFilePath, localFilePath, 2000u);
        }

        /// <summary>
        /// Failure throws a GeneralException carrying the path, error code and text. With
        /// updateLocalFileTime, the local file gets the server's rounded time so a later
        /// EnsureReplicaFile treats it as current; if that time cannot be read, the stamp is
        /// skipped silently.
        /// </summary>
        internal void WriteServerFile(string serverFilePath, string localFilePath, bool updateLocalFileTime) {
            uint error;
            string errorText;
            if (!CfShare.TryPutFile(_cfsConnid, serverFilePath, localFilePath, 2000u, out error, out errorText)) {
                throw new GeneralException(
                    string.Format("CfShare.TryPutFile {0}" + Environment.NewLine + "error {1}" + Environment.NewLine + "{2}",
                        serverFilePath, error, errorText));
            }
            if (updateLocalFileTime) {
                Win32.FILETIME serverFileTime;
                if (CfShare.TryGetFileTime(_cfsConnid, serverFilePath, out serverFileTime)) {
                    serverFileTime.SetToDosTime();
                    var sTime = DateTime.FromFileTime((long) serverFileTime);
                    File.SetLastWriteTime(localFilePath, sTime);
                }
            }
        }

        /// <summary>
        /// forceQuery drops the cache so the Loader re-queries the list. needResolveDocNodes takes
        /// precedence and needEnsureDocNodes is consulted only when it is false; the CheckNewData
        /// calls pass (true, true, true), i.e. a fresh query followed by ResolveDocNodes.
        /// </summary>
        public SubstationCollection GetSubstationCollection(bool forceQuery, bool needResolveDocNodes, bool needEnsureDocNodes = true) {
            if (forceQuery)
                _substationCollection = null;

            if (_substationCollection == null) {
                using (var loader = new Loader()) {
                    var substations = loader.QuerySubstationList();
                    _substationCollection = new SubstationCollection(substations);
                }
            }

            if (needResolveDocNodes)
                _substationCollection.ResolveDocNodes();
            else if (needEnsureDocNodes)
                _substationCollection.EnsureDocNodes();
            return _substationCollection;
        }

        /// <summary>
        /// Does nothing before the first load. Online, it lists scheme*_i.json files in the
        /// server's CfShare folder for this TM server, copies each into the replica folder, and
        /// then processes every matching local file, including any left over from earlier runs.
        /// </summary>
        public void CheckNewDataOld() {
            if (!_loaded) return;

            string checkPath = null;
            if (!Program.IsOfflineTest) {
                checkPath = GetReplicaTmsPath();

                var srcPath = GetServerRelativeTmsPath();

                var basePath = CfShare.GetBasePath(_cfsConnid);
                var tmpPath = Path.Combine(basePath, "CfShare", srcPath, "scheme*_i.json");

                int errCode;
                string errString;

                var lst = CfShare.cfsFFindItems(_cfsConnid, tmpPath, out errString, out errCode);
                if (lst != null) {
                    foreach (var v in lst) {
                        var fileName = v.fname;
                        var fRelPath = GetServerRelativeTmsPath(fileName);
                        var dstFile = GetReplicaTmsPath(fileName);
                        TryGetServerFile(fRelPath, dstFile);
                    }
                }
            }
            else {
                checkPath = GetOfflinePath();
            }

            // Only the top folder is scanned; with no matches the method returns before
            // re-querying the catalog.
            string[] targets = Directory.GetFiles(checkPath, "scheme*_i.json", SearchOption.TopDirectoryOnly);
            if (targets.Length == 0) return;

            var substationCollection = GetSubstationCollection(true, true, true);

            var serializer = new JsonSerializer();

            foreach (var fpath in targets) {
                // Files are read as code page 1251 text and deserialized into SchemeInterface
                // objects.
                using (var sr = new StreamReader(fpath, System.Text.Encoding.GetEncoding(1251))) {
                    using (var reader = new JsonTextReader(sr)) {
                        var v = serializer.Deserialize<SchemeInterface>(reader);
                        // Matching is by GlobalId: an unknown id creates and adds a new Substation
                        // filled with CopyTo(..., true), while a known one is updated with
                        // CopyTo(..., false).
                        var find = substationCollection.Find(v.GlobalId);
                        if (find == null) {
                            find = new Substation();
                            v.CopyTo(find, true);
                            substationCollection.AddSubstation(find);
                        }
                        else {
                            v.CopyTo(find, false);
                        }

                        find.NeedSend = true;
                        if (find.DocNode != null) find.DocNode.RefreshData(find);
                    }
                }
            }

            // Catalog and document are saved before any file is deleted, so an exception while
            // saving leaves the incoming files in place for the next call.
            Saver saver = new Saver(false);
            try {
                saver.SaveSubstationCatalog(substationCollection);
                saver.SaveDoc();
            }
            finally {
                saver.Dispose();
            }
            // Both flags are cleared because the merged data has just been written.
            IsDocModified = false;
            IsExtraModified = false;

            if (!Program.IsOfflineTest) {
                // Server copies are deleted by the name of each local match, so a leftover local
                // file also removes a same-named server file; delete results are not checked.
                foreach (var fpath in targets) {
                    var fname = Path.GetFileName(fpath);
                    CfShare.TryFileDelete(_cfsConnid, GetServerRelativeTmsPath(fname));
                }
            }

            foreach (var fpath in targets) {
                File.Delete(fpath);
            }
        }

        /// <summary>
        /// Same flow as CheckNewDataOld for xxsub*.xml files, but Loader.SwallowMailFiles does the
        /// merging and reports through anyDoc whether the document was touched.
        /// </summary>
        public void CheckNewData() {
            if (!_loaded) return;

            string checkPath = null;
            if (!Program.IsOfflineTest) {
                checkPath = GetReplicaTmsPath();

                var srcPath = GetServerRelativeTmsPath();

                var basePath = CfShare.GetBasePath(_cfsConnid);
                var tmpPath = Path.Combine(basePath, "CfShare", srcPath, "xxsub*.xml");

                int errCode;
                string errString;

                var lst = CfShare.cfsFFindItems(_cfsConnid, tmpPath, out errString, out errCode);
                if (lst != null) {
                    foreach (var v in lst) {
                        var fileName = v.fname;
                        var fRelPath = GetServerRelativeTmsPath(fileName);
                        var dstFile = GetReplicaTmsPath(fileName);
                        TryGetServerFile(fRelPath, dstFile);
                    }
                }
            }
            else {
                checkPath = GetOfflinePath();
            }

            string[] targets = Directory.GetFiles(checkPath, "xxsub*.xml", SearchOption.TopDirectoryOnly);
            if (targets.Length == 0) return;

            var substationCollection = GetSubstationCollection(true, true, true);

            bool anyDoc;

            var loader = new Loader();
            try {
                loader.SwallowMailFiles(targets, substationCollection, out anyDoc);
            }
            finally {
                loader.Dispose();
            }

            // Only the catalog is saved here, not the document.
            Saver saver = new Saver(false);
            try {
                saver.SaveSubstationCatalog(substationCollection);
            }
            finally {
                saver.Dispose();
            }
            IsExtraModified = false;
            // The document flag is raised when anyDoc is set, so the merged document changes show
            // as unsaved until the user saves.
            if (anyDoc) IsDocModified = true;

            if (!Program.IsOfflineTest) {
                foreach (var fpath in targets) {
                    var fname = Path.GetFileName(fpath);
                    CfShare.TryFileDelete(_cfsConnid, GetServerRelativeTmsPath(fname));
                }
            }

            foreach (var fpath in targets) {
                File.Delete(fpath);
            }
        }

        /// <summary>
        /// Saves the document and then sends it with a Saver created with true; only the document
        /// flag is cleared, and IsExtraModified is left as it was.
        /// </summary>
        public void SendDataToServer() {
            if (!_loaded) return;

            using (var saver = new Saver(true)) {
                saver.SaveDoc();
                saver.SendDataToServer(true);
            }
            IsDocModified = false;
        }

        /// <summary>
        /// Действие File.Save
        /// </summary>
        public void SaveAllData() {
            // The catalog is written only when it has been queried since the last reload; both
            // flags are cleared afterwards.
            if (!_loaded) return;

            using (var saver = new Saver(false)) {
                if (_substationCollection != null) {
                    saver.SaveSubstationCatalog(_substationCollection);
                }

                saver.SaveDoc();
            }
            IsDocModified = false;
            IsExtraModified = false;
        }

        public void SaveDoc() {
            if (!_loaded) return;

            using (var saver = new Saver(false)) {
                saver.SaveDoc();
            }
            IsDocModified = false;
        }

        /// <summary>
        /// Unlike the other save methods, this has no _loaded check and leaves both modified flags
        /// untouched.
        /// </summary>
        public void SaveDocForCheckpoint(CheckpointInfo checkpoint) {
            using (var saver = new Saver(false)) {
                saver.SaveDocForCheckpoint(checkpoint);
            }
        }

        /// <summary>
        /// перечитывает все файлы в память
        /// </summary>
        public void ReloadAllData() {
            // InUserMode is restored in the finally block even if loading throws.
            var inUserMode = InUserMode;

            try {
                InUserMode = false;

                using (var loader = new Loader()) {
                    var doc = loader.LoadDoc();

                    if (doc != null) {
                        // Position and scale are captured before SetDoc and reapplied after it, so
                        // the view keeps its place; a null document leaves the current one
                        // displayed.
                        var docPosition = _docView.DocPosition;
                        var docScale = _docView.DocScale;

                        _docView.SetDoc(doc);
                        _docView.DocPosition = docPosition;
                        _docView.DocScale = docScale;
                    }
                }

                // Dropping the cache makes the next GetSubstationCollection call query a fresh
                // list.
                _substationCollection = null;
            }
            finally {
                InUserMode = inUserMode;
            }

            // Flags and _loaded are set only after a successful load, since any exception
            // propagates before reaching them.
            IsDocModified = false;
            IsExtraModified = false;

            _loaded = true;
        }

        /// <summary>
        /// перечитывает файл сетевой схемы и заменяет собой содержимое окна
        /// </summary>
        public void LoadDoc() {
            Utils.ConsoleWriteLine("LoadDoc beg");
            var inUserMode = InUserMode;

            try {
                InUserMode = false;

                using (var loader = new Loader()) {
                    var doc = loader.LoadDoc();

                    if (doc != null) {
                        var docPosition = _docView.DocPosition;
                        var docScale = _docView.DocScale;

                        _docView.SetDoc(doc);
                        _docView.DocPosition = docPosition;
                        _docView.DocScale = docScale;

                        if (_substationCollection != null) {
                            _substationCollection.ResolveDocNodes();
                        }
                    }
                }
            }
            finally {
                InUserMode = inUserMode;
            }

            IsDocModified = false;

            _loaded = true;
            Utils.ConsoleWriteLine("LoadDoc end");
        }

        /// <summary>
        /// Restores a checkpoint with the same position and scale handling, discards the cached
        /// collection, and leaves the document marked modified so IsModified reports true
        /// afterwards; it does not set _loaded.
        /// </summary>
        public void LoadDocForCheckpoint(CheckpointInfo checkpoint) {
            var inUserMode = InUserMode;

            try {
                InUserMode = false;

                using (var loader = new Loader()) {
                    var doc = loader.LoadDocForCheckpoint(checkpoint);
                    if (doc != null) {
                        var docPosition = _docView.DocPosition;
                        var docScale = _docView.DocScale;

                        _docView.SetDoc(doc);
                        _docView.DocPosition = docPosition;
                        _docView.DocScale = docScale;
                    }
                }

                _substationCollection = null;
            }
            finally {
                InUserMode = inUserMode;
            }

            IsDocModified = true;
        }

        /// <summary>
        /// Edits a clone so that cancelling leaves the live settings unchanged; only the grid
        /// fields are copied back, and the raised event re-applies them through the listener added
        /// in OnMainFormLoad.
        /// </summary>
        internal void ShowUserSettings() {
            var settings = _userSettings;
            var userSettings = settings.Clone();

            if (!UserSettingsForm.Execute(userSettings))
                return;
            settings.GridStyle = userSettings.GridStyle;
            settings.GridOrigin = userSettings.GridOrigin;
            settings.GridCellSize = userSettings.GridCellSize;

            UserSettingsChanged.Raise(null, null);
        }

        private string GetUserSettingsFileName() {
            return Path.Combine(GetSettingsPath(), "UserSettings.json");
        }

        /// <summary>
        /// A missing file keeps the defaults from the constructor, and a file deserializing to null
        /// also yields defaults; malformed JSON throws.
        /// </summary>
        private void LoadUserSettings() {
            var fileName = GetUserSettingsFileName();
            if (File.Exists(fileName))
                UserSettings = JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(fileName)) ?? new UserSettings();
        }

        /// <summary>
        /// Overwrites the file in the Settings folder created by Initialize, written as indented
        /// JSON.
        /// </summary>
        internal void SaveUserSettings() {
            File.WriteAllText(GetUserSettingsFileName(), JsonConvert.SerializeObject(UserSettings, Formatting.Indented));
        }

        /// <summary>
        /// Runs at most once: settings are saved first, then the connection is closed, then the
        /// edit grab is released if one was attempted.
        /// </summary>
        public void Dispose() {
            if (_disposed)
                return;
            _disposed = true;

            SaveUserSettings();

            if (_tmsConnection != null)
                _tmsConnection.Close();

            if (_grabClient != null)
                CfShare.EditGrabOff(ServerIdentity, GetGrabTarget(), _grabClient);
        }
    }
}
