/*
 * Runs the main workstation window, and its startup order matters. Window_Loaded first stops a
 * second copy of the program, then creates `sql` and calls `connecting`. `connecting` asks for the
 * password until the connection works, reads the schema version and applies a `cu_db_*.sql`
 * upgrade script when one exists. It then builds `refHelper`, loads the organisation (abonent) and
 * binds the database user. After that, `reloadall` fills the directory, period-category and period
 * combos and loads the forms. Favorites, the search panel, removal of stray `.cu` files and the
 * manager check follow. `refHelper`, `sql` and `currAbnId` are shared state: the later steps
 * assume `connecting` has already set them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using CommonLib;
using CommonLib.util;
using CommonLib.SQL;
using CommonWpfLib.components;
using CommonWpfLib.utils;
using CommonWpfLib.forms;
using WpfFormsLib;
using static WpfFormsLib.engineLib;
using ValmeVex.forms;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.forms;
using WpfFormsLib.uc;

namespace ValmeVex
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Keyed by the runtime type of each directory, not by the directory instance;
        /// getPerCatsForDirs rebuilds it from scratch on every reload.
        /// </summary>
        private Dictionary<Type, List<PerCat>> mapPerCats;
        /// <summary>
        /// Matches the prefix of the pattern that getFileSqlUpdate searches for in the sql folder.
        /// </summary>
        private const string UPD_SQL_PREF = "cu_db_";
        private const string ABN_SELECT_NO_DELETED_AND_BLOCKED = "select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit) ";
        private const string TYPE_NP = "НП";
        private Dictionary<string, PeriodInfo[]> mapSpans;
        private const int CORR_CANCEL = -100;
        private const int CORR_DONTRUN = -200;
        /// <summary>
        /// Created by getSql in Window_Loaded just before connecting runs, so every member that
        /// queries the database depends on that order.
        /// </summary>
        private DinamicSQLGeneric sql;
        private const string PER_CAT_VSE = "любая";
        private const string frmt = "dd.MM.yyyy";
        private List<string> listFilterValues;
        private Dictionary<string, string> mapCurBlockings;

        void setManualConnectionIfDevmode()
        {
            if (engineLib.IsDevMode)
            {
            }
        }

        string getmd5()
        {
            var hash = CommonUtils.getMd5HashOfFile(@"d:\svn\TaxTestModel\Updates\RENNEFEN_EXPRESS\SOED\20170925\PSSOS\routes.xml");
            hash = hash.ToUpper();
            return hash;
        }

        private void start1()
        {
            if(engineLib.IsDevMode)
            {
            }

            if (!engineLib.IsDevMode) return;
        }

        /// <summary>
        /// Opens a form by name. A string made only of digits is treated as an OKUD code and
        /// resolved to a form file name first. A "name:ctrl" string also records the part after the
        /// colon as the control id to return to.
        /// </summary>
        private void start1(string s)
        {
            if (CommonUtils.isDigitString(s.Trim()))
            {
                // A null result means no match or a cancelled choice, and then nothing is opened.
                s = getFilenameByOkud(s);
                if (s == null) return;
            }
            if (s.Contains(":"))
            {
                // Example: "f1:c5" splits into "f1" and "c5"; the name becomes "f1" and
                // lastRsCtrlId becomes "c5".
                string[] arr = s.Split(':');
                engineLib.settHelper.lastRsCtrlId = arr[1].Trim();
                s = arr[0].Trim();
            }
            FormProcGeneric fpg = null;
            
            foreach(FormInfo fi in listFormInfo)
            {
                
                bool eq = false;
                // Rosstat forms are matched by their form file name, all others by ProcName; the
                // first match wins and the loop stops.
                if (fi.ProcInfo is ProcInfoRosstat)
                {
                    string filename = (fi.ProcInfo as ProcInfoRosstat).getFormFilename();
                    eq = filename == s;
                }
                else
                {
                    eq = fi.ProcInfo.ProcName == s;
                }
                if (eq)
                {
                    fpg = fi.createProcessor();
                    setFullPath(fi);
            
                    break;
                }
            }

            // When no form matched, nothing is started and the user is not told.
            if (fpg != null)
            start(fpg, false);
        }

        private System.Collections.Generic.List<object> aa = new System.Collections.Generic.List<object>();
        private bool quick = false;

        private string find = "rsv1";
        private string find1 = "ndfl";

        private ObservableCollection<FavoriteItem> listFav = new ObservableCollection<FavoriteItem>();

        /// <summary>
        /// Filled through the out parameter of getAbnFromKObase and used by restoreComboBoxes to
        /// pick the directory matching the abonent type; reloadall clears it after a reload action
        /// so the saved index is used instead.
        /// </summary>
        private string typeInKoBase = null;

        /// <summary>
        /// True while reloadall is refilling combos and forms; it is cleared just before
        /// refreshList.
        /// </summary>
        bool isLoadingProg = true;
        bool starting = true;

        /// <summary>
        /// Stays null until connecting creates it, so removeFiles, getFilenameByOkud and
        /// getPerCatsForDirs can only run after a successful connection.
        /// </summary>
        RefHelper refHelper = null;

        List<string> connectionsMore = new List<string>();
        private bool isFakeKoAbonent = true;

        bool bigSize = false;

        
        string settPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settingsKillMe.xml");
        string settPath2 = Path.Combine(engineLib.getFull_CU_pathOnly(), "config.xml");

        GridLength grid025 = new GridLength(0.275, GridUnitType.Star);
        private string okudCurr = null;
        int rowIndexLast = -1;
        string lastFormIdeny = null;        

        /// <summary>
        /// The list start1(string) searches to find the form to open.
        /// </summary>
        private List<FormInfo> listFormInfo = new List<FormInfo>();

        SaverUser saverInUserFolder = new SaverUser();

        bool isEditForm = false;

        int currAbnId = -1;////настоящий id в бд в таблице abonent

        bool loadingDirs = true;

        PeriodItem periodLast = null;

        private bool isReloadDir = false;

        private bool isReset = false;

        private bool isReloadПериодичность=false;

        private int lastCol = -1;

        ListViewHelper helper = new ListViewHelper();

        /// <summary>
        /// Several users share the database: the user column, list refresh and journal are shown.
        /// </summary>
        bool IsMultyUser { get; set; }

        public Window1()
        {
            InitializeComponent();

            IsMultyUser = true;

            tbReadOnlyMode.Visibility = System.Windows.Visibility.Hidden;
            if (!IsMultyUser)
            {
                colUserName.Width = 0;
                tbRefreshList.Visibility = System.Windows.Visibility.Hidden;
            }
            // Menu items are taken out of the tab order, so keyboard tabbing moves only between
            // the working controls.
            CommonWpfLib.utils.CommonHelper.processChildren3(this, (d) =>
            {
                if (d is MenuItem) (d as MenuItem).IsTabStop = false;
            });

        
            grid2.Visibility = Visibility.Hidden;
            listView1.setColsClickers();
            // The list view calls back into the window to learn which directory is selected in
            // cbDir1.
            listView1.getSelectedDir += new Func<DirGeneric>(getSelectedDir);

            // For a 64-bit process, the x64 subfolder of the application directory is registered
            // as the native library folder before any native code is loaded.
            if (Environment.Is64BitProcess) FileUtils.SetDllDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"x64"));
            
            showTitle("");
            
            engineLib.setIcon(this);
            setWinSize();

            string[] args = Environment.GetCommandLineArgs();

            // args[0] is the executable path, so only extra arguments are checked. Dev mode is on
            // when any argument, after trimming and lowercasing, equals "dev".
            if (args.Length > 1)
            {
                
                List<string> cmds = new List<string>(args);
                List<string> cmds2 = cmds.FindAll(s => s.ToLower().Trim()== "dev");
                IsDevMode = cmds2.Count > 0;
                
            }
            saverInUserFolder.load();
        }

        /// <summary>
        /// Repeats the whole connect-and-setup sequence until a database user is found for the
        /// entered login. For SQL CE, setCurrentUser always returns true, so there the outer loop
        /// runs once. Returns false when connecting is cancelled or fails and the window closes.
        /// </summary>
        bool connecting(string connStrCuBase)
        {
            string connStrOriginal = connStrCuBase;
            while (true)
            {
                // Each attempt starts again from the original connection string, so a password
                // added on an earlier pass is not built on.
                connStrCuBase = connStrOriginal;
                if (sql.IsMSSQL)
                {
                    while (true)//каждый раз, когда запрашиваем пароль, завершаем цикл, если пароль введен верно
                    {
                        connStrCuBase = connStrOriginal;
                        // The helper signals a cancel with the "CANCEL_CONNECT" string and a
                        // failure with null; both close the window and leave the method.
                        connStrCuBase = getConnStrWithPassword(connStrCuBase,false, out engineLib.loginCurrent, out bool isCancelButton);
                        if(connStrCuBase=="CANCEL_CONNECT")
                        {
                            Close();
                            return false;

                        }
                        if(connStrCuBase==null)
                        {
                            tell("Ошибка при подключении к БД. Программа будет закрыта.");
                            Close();
                            return false;
                        }

                        sql.setConnectionStringAndCloseConn(connStrCuBase);
                        try
                        {
                            sql.testConnection();
                        }
                        catch(Exception e)
                        {
                            engineLib.runEx(e);
                            // After a failed test, the prompt is shown again, unless the dialog
                            // reported its cancel button, in which case the window closes.
                            if (isCancelButton)
                            {
                                Close();
                                return false;

                            }
                            continue;
                        }
                        break;
                    }
                }
                else
                {
                    try
                    {
                    sql.testConnection();
                    }
                    catch (Exception e)
                    {
                        engineLib.runEx(e);
                        Close();
                        return false;
                    }
                }
                if(sql.IsMSSQL)
                {
                    System.Data.SqlClient.SqlConnection sqconn = sql.getConnection() as System.Data.SqlClient.SqlConnection;
                    // Shows login@workstation/server.database so the user can see which database
                    // and account are in use.
                    tbDBinfo.Text = engineLib.loginCurrent+"@"+sqconn.WorkstationId + "/" + sqconn.DataSource + "." + sqconn.Database;

                }
                else
                {
                    tbDBinfo.Text = "БД: SQL CE";
                }
                if (sql.IsMSSQL)
                {
                }
                List<Dictionary<string, object>> ds = sql.ExecuteQuery("select ver_value from [ver]");

                if(ds.Count==0)
                {
                    // An empty [ver] table stops startup, because the upgrade decision below needs
                    // the current version.
                    throw new Exception("Не найдена версия базы!");

                }

                engineLib.db_ver = (string)ds[0]["VER_VALUE"];
                string text5 = "версия БД: " + engineLib.db_ver;

                string fileSqlUpdate = getFileSqlUpdate();
            
                if (fileSqlUpdate != null && File.Exists(fileSqlUpdate))
                {
                    // The version is the third underscore-separated part of the name:
                    // "cu_db_5.3.sql" gives "cu_db_5.3", then [cu, db, 5.3], so arr[2] is "5.3".
                    string filename = Path.GetFileNameWithoutExtension(fileSqlUpdate);
                    string[] arr = filename.Split('_');
                    // The check is plain string equality, so any difference between the file and
                    // the database runs updateDb with the file's version.
                    if (arr[2] == engineLib.db_ver)
                    {
                        engineLib.log("версия в файле обновления равна текущей, ничего не делаем");
                    }
                    else engineLib.updateDb(sql, fileSqlUpdate, arr[2]);


                }
                engineLib.log(text5);
                tbSqlConn.Text = connStrCuBase;

                // References are loaded only after the schema upgrade, so they are read from the
                // upgraded tables.
                string refId = engineLib.getRef();
                refHelper = new RefHelper(refId, false);
                engineLib.loadRefsFromDb(null);
            

                loadOrCreateAbonent(ref typeInKoBase);

                bool u = setCurrentUser();
                if (u)
                {
                    return true;
                }
                // The message is shown and the loop starts again from the password prompt, which
                // lets the user try another login.
                tell("Не обнаружено активного пользователя с логином " + engineLib.loginCurrent);
            }
        }

        string getFavFullName()
        {
            string fn = engineLib.getFull_CU_path("favorites.xml");
            return fn;
        }

        XmlDocument getFavDocument()
        {
            try
            {
                string fn = getFavFullName();
                // Returns null both when the favorites file is missing and when it cannot be
                // parsed, because every exception is swallowed.
                if (!File.Exists(fn)) return null;
                XmlDocument doc = new XmlDocument();
                doc.Load(fn);
                return doc;
            }
            catch (Exception) { return null; }
        }

        void loadFavorites()
        {
            try
            {
                // When no document is available, the current contents of listFav are kept and the
                // combo is still bound to it.
                XmlDocument doc = getFavDocument();
                if (doc != null)
                {
                    listFav.Clear();
                    // Each "item" child of the root element becomes one favorite, in document
                    // order.
                    XmlNodeList l = doc.DocumentElement.SelectNodes("item");
                    foreach (XmlNode n in l)
                    {
                        FavoriteItem f = new FavoriteItem(n);
                        listFav.Add(f);
                    }

                }

                cbFaviriteTest.ItemsSource = listFav;

            }
            catch (Exception e)
            {
                engineLib.log("ошибка загрузки избранного: " + e.ToString());
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                initGraphics();
                // A temporary-user setting skips the single-instance check, so such a session can
                // run next to another copy.
                bool exists = processExist();
                if (settHelper.isUserTmp)  exists = false;
                if (exists)
                {
                    tell("Программа уже запущена!");
                    Close();
                }
                else
                {
                    bool mandatoryStatus = true;
                    if (!IsDevMode)
                    {
                        // The mandatory-status check runs only outside dev mode; in dev mode
                        // startup always proceeds.
                        mandatoryStatus=isMandatory();
                    }
                    if(!mandatoryStatus)
                    {
                        tell(string.Format("Запуск программы {0} невозможен", getProgName()));
                        Close();
                        return;
                    }
                    log("версия " + engineLib.VerProg);
                    string connStrCuBase =getConnStr();
                    sql = getSql();
                    // The journal button is shown only for a multi-user setup on SQL Server.
                    if(!IsMultyUser || !sql.IsMSSQL) 
                    {
                        btnJournal.Visibility = Visibility.Hidden;
                    }
                    if (!connecting(connStrCuBase)) return;
                    // Years are loaded before reloadall, because restoreComboBoxes selects the
                    // saved year by its text.
                    engineLib.loadYears(cbYear1);
                    reloadall(null);
                    licenseCheckAndTellIfDirsLoaded();
                    loadFavorites();
                    start1();
                    panelSearch1.setLoaded(true);
                    if (IsDevMode)
                    {
                        // In dev mode, the last search filter is read back from a UTF-8 file whose
                        // parts are separated by '☺'. The new panel mode uses only the first part,
                        // the old mode the first two. Any failure, such as a missing file or a
                        // missing second part, is ignored.
                        try
                        {
                            string lins = File.ReadAllText(PanelContextSearch.FILTER_FILE, Encoding.UTF8);
                            string[] lines = lins.Split('☺');
                            if (panelSearch1.IsNewMode)
                            {
                                panelSearch1.setSavedValue(lines[0]);
                            }
                            else
                            {
                                panelSearch1.setFirstVal(lines[0]);
                                panelSearch1.setSecondVal(lines[1]);
                            }
                        }
                        catch (Exception) { }
                    }
                    removeFiles();
                    checkIsManager();
                }
                try
                {

                    // For SQL Server, the temporary folder is deleted with all its contents at
                    // startup; failures here are ignored so they cannot stop the program.
                    if (sql.IsMSSQL)
                    {
                        string dirTmp = getTmpDir();
                        if (Directory.Exists(dirTmp)) 
                            Directory.Delete(dirTmp, true);
                    }
                }
                catch(Exception)
                {

                }
            }
            catch(Exception ex)
            {
                runEx(ex);
            }
        }

        /// <summary>
        /// Looks up the entered login for the current abonent, with its role joined in, skipping
        /// rows whose USR_DELETED is set. The first row becomes engineLib.user_cu. For SQL CE, or
        /// while currAbnId is -1, no lookup happens and true is returned.
        /// </summary>
        private bool setCurrentUser()
        {
            if(sql.IsMSSQL && currAbnId!=-1)
            {
                // The login's single quotes are doubled to keep it inside the SQL string literal,
                // and a null login is searched as an empty string.
                List<Dictionary<string, object>> retLst = sql.ExecuteQuery(string.Format("SELECT *  FROM [USER] left outer join USER_ROLES on USR_ROLE_ID=ROLE_ID " +
                            "where USR_LOGIN='{0}' "+
                            "and USR_ABN_ID={1} "+
                            "and USR_DELETED is null", (engineLib.loginCurrent ?? "").Replace("'", "''"), currAbnId));
                if(retLst.Count==0)
                {
                    return false;
                }
                UserCU user_cu = new UserCU(retLst[0]);
                engineLib.user_cu = user_cu;
            }
            return true;
        }

        /// <summary>
        /// Reloads everything in a fixed order: directory combos, then the period categories per
        /// directory, then the optional action, then saved selections, then forms, then the list.
        /// Each step relies on the one before it.
        /// </summary>
        void reloadall(Action act)
        {
            isLoadingProg = true;
            // isReset is true only while the directory combo is being refilled.
            isReset = true;
            reloadDirsToCombos(); isReset = false;
            getPerCatsForDirs();
            if (act != null)
            {
                act();
                // After an action has run, the abonent type from the KO base is dropped, so the
                // saved directory index is used instead.
                typeInKoBase = null;

            }
            restoreComboBoxes(typeInKoBase);
            loadFormsFromDB();
            loadFormsToDB();
            isLoadingProg = false;
            refreshList();
        }

        /// <summary>
        /// Deletes .cu files under the doc folder that belong to no known form. Matching is by file
        /// name only and ignores case. test.cu, test1.cu and test2.cu are always kept. In dev mode,
        /// the method returns before scanning.
        /// </summary>
        void removeFiles()
        {
            try
            {
                log("ищем лишние файлы...");
                if (IsDevMode) return;
                string path = engineLib.getFull_CU_pathOnly() + "\\doc";
                DirectoryInfo di = new DirectoryInfo(path);
                FileInfo[] fis = di.GetFiles("*.cu", SearchOption.AllDirectories);
                List<DirGeneric> dgs = engineLib.listDirs;
                List<ProcInfo> pis = refHelper.getProcInfoList();
                // Each form's path is set before its file name is read into the list of names to
                // keep.
                for (int i = 0; i < pis.Count; i++) setFullPath(pis[i].FormInfo);


                List<string> nms = pis.Select(a => Path.GetFileName(a.FormInfo.FilePathWithExt).ToUpper()).ToList();

                List<FileInfo> fis1 = new List<FileInfo>();
                foreach (FileInfo f in fis)
                {
                    if(f.Name.ToLower().Equals("test.cu"))
                    {
                        continue;
                    }
                    if(f.Name.ToLower().Equals("test1.cu"))
                    {
                        continue;
                    }
                    if(f.Name.ToLower().Equals("test2.cu"))
                    {
                        continue;
                    }
                    // Example: if the only known form file is A.cu, then a.cu found in any
                    // subfolder is kept and B.cu goes to the delete list.
                    if (!nms.Contains(f.Name.ToUpper()))
                    {
                        fis1.Add(f);
                    }
                }
                List<string> fis2 = fis1.Select(a => a.Name).ToList();
                engineLib.log(string.Format("найдено файлов к удалению: {0} ({1})", fis2.Count, string.Join("\r\n", fis2)));
                if(!IsDevMode)
                {
                    int k = 0;
                    // A file that cannot be deleted is skipped; k counts only files that were
                    // actually removed.
                    foreach (FileInfo f in fis1)
                    {
                        try
                        {
                            File.Delete(f.FullName);
                            k++;
                        }
                        catch (Exception)
                        { }
                    }
                    engineLib.log("удалено файлов: " + k);
                }

            }
            catch (Exception e)
            {
                engineLib.log(e.ToString());
            }
        }

        /// <summary>
        /// Returns the form file for an OKUD code. One match returns its file name directly. No
        /// match tells the user and returns null. Several matches open a selection dialog;
        /// cancelling returns null, otherwise the first selected entry is used.
        /// </summary>
        string getFilenameByOkud(string s)
        {
            List<ProcInfoRosstat> pirs = refHelper.getFilenameByOkud(s);
            if(pirs.Count == 1)
            {
                string fi = pirs[0].getFormFilename();
                return fi;
            }else if (pirs.Count == 0)
            {
                tell("Не найдено окуд=" + s);
                return null;
            }
            else
            {
                WindowSelectFromList wsff = new WindowSelectFromList(pirs, null);
                if(wsff.ShowDialog().GetValueOrDefault())
                {
                    IList lst = wsff.getSelectedEnumerables();
                    ProcInfoRosstat pi = lst[0] as ProcInfoRosstat;
                    return pi.getFormFilename();
                }
                return null;
            }
        }

        /// <summary>
        /// For every directory, collects the distinct period categories of its forms in the order
        /// they are first seen. Duplicates are detected with List.Contains. Two directories of the
        /// same runtime type would make Dictionary.Add throw.
        /// </summary>
        private void getPerCatsForDirs()
        {
            mapPerCats = new Dictionary<Type, List<PerCat>>();
            foreach (DirGeneric dg in engineLib.listDirs)
            {
                if (dg is DirPfr)
                {

                }
                List<ProcInfo> pisByDir = refHelper.getProcInfoListByDir(dg);
                List<PerCat> list = new List<PerCat>();
                foreach (ProcInfo pi in pisByDir)
                {
                    if (pi.getIdentifier() == "pfr_szv_stazhish")
                    {

                    }
                    List<PerCat> pcs = pi.getCatsList();
                    foreach (PerCat pc in pcs) if (!list.Contains(pc)) list.Add(pc);
                }
                mapPerCats.Add(dg.GetType(), list);
            }
        }

        SettHelper2 set1 { get { return engineLib.settHelper; } }

        private string getFileSqlUpdate()
        {
            // Looks for upgrade scripts only in the top level of the sql folder. A missing folder
            // is logged and returns null; an empty folder returns null without logging.
            string dir = engineLib.getFull_CU_path("sql");
            if(!Directory.Exists(dir))
            {
                engineLib.log("Не нашли папку со скриптом обновления базы: " + dir);
                return null;
            }
            string s = "cu_db_*.sql";
            string[] fis = Directory.GetFiles(dir, s, SearchOption.TopDirectoryOnly);
            if (fis.Length == 0) return null;
            if(fis.Length>1)
            {
                // When several scripts are present, only the first entry returned is used and the
                // rest are ignored.
                engineLib.log(string.Format("в папке {0} обнаружено больше одного файла {1} ({2}), берем первый", "sql", s, fis.Length));
            }
            return fis[0];
        }

        private void fillPrimary()
        {
            if (!IsDevMode) return;
            string dir1 = @"d:\svn\TaxTestModel\Model\RennefenCourierNET\StForms\Data\";
            fillPrimary1(dir1, "xml");

        }

        /// <summary>
        /// Adds one button per file with the given extension, labelled with the file name without
        /// its extension. A click greys the button and opens the form of that name through
        /// start1(string).
        /// </summary>
        private void fillPrimary1(string dir1, string ext)
        {
            if (!Directory.Exists(dir1)) return;
            string[] fis = Directory.GetFiles(dir1, "*." + ext, SearchOption.TopDirectoryOnly);
            foreach (string f in fis)
            {
                Button b = new Button();
                string fileNameFull = f;
                // s is declared inside the loop, so each button's click handler keeps its own file
                // name.
                string s = Path.GetFileNameWithoutExtension(fileNameFull);
                b.Content = s;
                b.Click += (se, ev) =>
                {
                    b.Background = Brushes.DarkGray;
                    start1(s);
                };
                stackPrimary.Children.Add(b);
            }

        }

        /// <summary>
        /// The directory is chosen by abonent type when one came from the KO base, otherwise by the
        /// saved index if it is in range; when none is selected, the first one is. The year is
        /// chosen by its saved text. The period-category and period indexes are restored only when
        /// they are in range; otherwise the first item is selected, and an empty combo is left
        /// untouched.
        /// </summary>
        private void restoreComboBoxes(string typeInKoBase111)
        {
            
                if(typeInKoBase111!=null) setDirInComboByAbnType(typeInKoBase111);
            else
            {
                if (set1.LastDirIndex >= 0 && set1.LastDirIndex < cbDir1.Items.Count)
                    cbDir1.SelectedIndex = set1.LastDirIndex;
            }
                if (cbDir1.SelectedIndex < 0 && cbDir1.Items.Count > 0)
                    cbDir1.SelectedIndex = 0;
                cbYear1.SelectedIndex= getYearIndexByText(settHelper.year);
            
            if (периодичность.Items.Count > 0)
            {
                if (set1.PerCatIndex >= 0 && set1.PerCatIndex < периодичность.Items.Count)
                    периодичность.SelectedIndex = set1.PerCatIndex;
                else
                    периодичность.SelectedIndex = 0;

            }
            if (cbPeriods1.Items.Count > 0)
            {
                if (set1.PerIndex >= 0 && set1.PerIndex < cbPeriods1.Items.Count)
                    cbPeriods1.SelectedIndex = set1.PerIndex;
                else
                    cbPeriods1.SelectedIndex = 0;
            }
        }
        


        DirGeneric getSelectedDir()
        {
            if (cbDir1.SelectedItem == null) return null;
            // Every item in cbDir1 is a ComboBoxItem whose Tag holds a DIR_KEEPER.
            DIR_KEEPER dk = (DIR_KEEPER)(cbDir1.SelectedItem as ComboBoxItem).Tag;
            return dk.Dir;
        }

        /// <summary>
        /// Selects the period category whose text equals the saved name and returns its index. It
        /// returns -1 when no name is saved or no item matches.
        /// </summary>
        int restorePerCat()
        {
            string PerCat1 = set1.PerCatName;
            if (!string.IsNullOrWhiteSpace(PerCat1))
            {
                for (int i = 0; i < cbPerCats.Items.Count; i++)
                {
                    string s = getPerCatText(i);
                    if (s == PerCat1)
                    {
                        cbPerCats.SelectedIndex = i;
                        return i;
                    }
                }
            }
            return -1;


        }

        /// <summary>
        /// If any command-line argument contains "AbnId=", the first such argument supplies the
        /// abonent id. Example: "AbnId=42" splits on '=' into [AbnId, 42], so "42" is used. When
        /// that lookup throws or returns null, the normal abonent list is loaded instead.
        /// </summary>
        private void loadOrCreateAbonent(ref string typeInKoBase)
        {
            string[] args = Environment.GetCommandLineArgs();
            bool needFakeAbn = false;
            int iii = -1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Contains("AbnId="))
                {
                    needFakeAbn = true;
                    iii = i;
                    break;
                }
            }

            if (needFakeAbn)
            {
                string[] arr = args[iii].Split(new char[] { '=' });


                Abonent abn=null;
                 try
                {
                     abn= getAbnFromKObase(arr[1],out typeInKoBase);
                }
                catch (Exception e)
                {
                    abn = null;
                    engineLib.runEx(e);

                }
                if (abn == null)
                {
                    loadAbonents();
                }
            }
            else
                {
                    loadAbonents();
                }
           
            
        }

        /// <summary>
        /// Makes sure the organisation has a manager. If any employee is already flagged, nothing
        /// changes. Otherwise every employee whose position equals "Руководитель", ignoring case,
        /// is flagged both in memory and in the abonent XML. The XML is saved to the database, and
        /// then the user is offered the abonent editor.
        /// </summary>
        private void checkIsManager()
        {
            Abonent abn = engineLib.abnCurr;
            List<object> lst = abn.getEmploFullCollection();
            // An abonent with no employees is left alone.
            if (lst.Count == 0) return;
            if (lst.Any(o => ((EmploItem)o).IsManager)) return;
            bool OK = false;
            bool shouldSet = false;
            for (int i = 0; i < lst.Count; i++)
            {
                EmploItem ei = lst[i] as EmploItem;
                if (ei.IsManager)
                {
                    OK = true;
                    break;
                }
                else
                {
                    if (ei.Dol != null && ei.Dol.ToLower() == ("Руководитель").ToLower())
                    {
                        shouldSet = true;
                        ei.IsManager = true;
                    }
                }
            }

            if (OK) return;
            // With no manager and no employee holding that position, there is nothing to save or
            // ask.
            if (!shouldSet) return;//нечего делать
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(abn.xml);

            // The stored XML is updated separately from the in-memory items, using the same
            // case-insensitive position test, so the saved record matches what was flagged.
            XmlNodeList lst11 = doc.DocumentElement.SelectNodes("emplo_ext/emplo");
            for (int j = 0; j < lst11.Count; j++) {
                XmlNode node = lst11[j];
                
                
                XmlNode node1 = node.SelectSingleNode("Dol");

                if (node1.InnerText != null && node1.InnerText.ToLower() == ("Руководитель").ToLower())
                {
                    XmlNode node2 = node.SelectSingleNode("IsManager");
                    // An IsManager element is created for an employee node that lacks one, then
                    // set to "True".
                    if (node2 == null)
                    {
                        node2 = doc.CreateElement("IsManager");
                        node.AppendChild(node2);
                     }
                    node2.InnerText = "True";
                }
            }
            abn.xml = doc.OuterXml;
            abn.updateToDb(sql);
            WinIsManager w = new WinIsManager();
            w.Owner = this;
            if (w.ShowDialog().GetValueOrDefault())
            {
                // Confirming the dialog opens the abonent editor with argument 1.
                editAbonent(1);
            }

        }

        /// <summary>
        /// Counts running processes with the same name as this assembly. The current process is one
        /// of them, so more than one means another copy is running.
        /// </summary>
        private bool processExist()
        {
            Process[] pp = Process.GetProcesses();
            Assembly asy = Assembly.GetExecutingAssembly();
            AssemblyName asmName = asy.GetName();
            List<string> list = pp.Where(p => p.ProcessName == asmName.Name).OrderBy(p => p.ProcessName).Select(p => p.ProcessName).ToList();
            return list.Count > 1;
        }

        /// <summary>
        /// Returns the byte length of the object's BinaryFormatter serialization; an object that
        /// cannot be serialized makes Serialize throw.
        /// </summary>
        private long getSerializedSize(object o)
        {
            long z = 0;
            using (Stream s = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(s, o);
                z = s.Length;
            }
            return z;

        }
    }
}
