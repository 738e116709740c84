/*
 * Finds the local client the user will prepare reports for, starting from an abonent id in the
 * companion reporting database. getAbnFromKObase builds a connection from the companion product's
 * settings. On MS SQL it asks for a login until a test connection succeeds; on Jet it opens the
 * file read-only. It then reads the abonent row and, in representative mode, lets the user pick a
 * represented taxpayer from a grid dialog. getAbnFromRecord turns rows into an Abonent, and the
 * findAbonentsInCombo helpers match it against local clients, restoring a deleted match or
 * offering to create one. The remaining methods set up the window: version, saved connections,
 * local settings and toolbar state.
 */
using CommonLib.SQL;
using CommonLib.util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using WpfFormsLib.classes;
using WpfFormsLib.forms;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib;
using System.Xml;
using CommonWpfLib.components.gridsort;
using System.Windows.Threading;
using CommonWpfLib.forms;

namespace ValmeVex
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Returns false when the settings file or checklist.xml in the application folder is
        /// missing. Otherwise it loads the checklist, stores its root Version attribute in VerProg
        /// and refreshes the title. If the load or the attribute read throws, the user is told, the
        /// window is closed, and true is still returned.
        /// </summary>
        private bool isMandatory()
        {
            var settng = COHelper.getSettingsFilename();
            if (!File.Exists(settng))
            {
                return false;
            }
            var TEMPLATE_NAME = "checklist.xml";
            var srcPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TEMPLATE_NAME);
            if (!File.Exists(srcPath))
            {
                return false;
            }
            XmlDocument d = new XmlDocument();
            try
            {
                d.Load(srcPath);
                var ver = d.DocumentElement.Attributes["Version"].Value;
                WpfFormsLib.engineLib.VerProg = ver;
                this.showTitle("");
            }
            catch (Exception ex)
            {
                WpfFormsLib.engineLib.tell("Ошибка получения версии!");
                this.Close();
            }
            return true;
        }

        /// <summary>
        /// Reads the shared engineLib.settLocal, so it sees the instance initGraphics creates only
        /// after that assignment has run.
        /// </summary>
        private SettHelperLocal settLocal
        {
            get
            {
                return WpfFormsLib.engineLib.settLocal;
            }
        }

        private void initGraphics()
        {

            WpfFormsLib.engineLib.setVisToGroup(this.panelHidden1,this.btnExit,this.tbSqlConn);
            this.AddHandler(KeyDownEvent, new System.Windows.Input.KeyEventHandler(Window_KeyDown), true);

            // docLast can be null when nothing was saved, and then the connection fields stay as
            // they are. The first ConnStr node becomes the active connection string, which
            // setManualConnectionIfDevmode sees because it runs afterwards. Any further nodes go
            // to connectionsMore in document order: with three nodes, one is active and two are
            // kept as extras.
            var doc1 = WpfFormsLib.engineLib.settHelper.docLast;
            if (doc1 != null)
            {
                var list = doc1.DocumentElement.SelectNodes("ConnStr");
                if(list.Count>0)
                {
                    WpfFormsLib.engineLib.ConnStr = list[0].InnerText;
                    this.setManualConnectionIfDevmode();
                    for (int i = 1; i < list.Count; i++)
                    {
                        connectionsMore.Add(list[i].InnerText);
                    } 
                }
            }
            cbNewNabivalka.IsChecked = WpfFormsLib.engineLib.settHelper.IsNewPanel;
            // The local settings object must be assigned here before load is called, because the
            // settLocal property only reads this shared field.
            WpfFormsLib.engineLib.settLocal = new WpfFormsLib.classes.SettHelperLocal(settPath2);
            this.settLocal.load();

            this.tbYear.Text = DateTime.Now.Year.ToString();
            this.tbVersion.Text = "Версия " + CommonWpfLib.utils.CommonHelper.ProductVersion();

            this.setPicsForMainForm();
            // All toolbar buttons start disabled.
            this.toolBarMainEnability(false);
        }



        /// <summary>
        /// Walks every toolbar item but changes only Buttons, through PanelNabivalka.setButtEnab;
        /// separators and other controls are skipped.
        /// </summary>
        private void toolBarMainEnability(bool b)
        {
            for (int i = 0; i < this.toolBar1.Items.Count; i++)
            {
                var ui = this.toolBar1.Items[i] as UIElement;
                if (ui is Button)
                {
                    PanelNabivalka.setButtEnab((ui as Button), b);
                }
            }
        }

        private void reloadDirsToCombos()
        {
            // Each directory's caption in cbDir1 comes from its own getTextForCombo.
            loadDirsToSomeCombo(cbDir1, (dg) => dg.getTextForCombo());
        }

        /// <summary>
        /// Loads the directions grouped by type and passes them to loadDirsToComboBox with the
        /// caller's caption selector, so any combo can be filled with different texts.
        /// </summary>
        private void loadDirsToSomeCombo(ComboBox c, Func<DirGeneric, string> getText)
        {
            Dictionary<Type, List<ProcInfo>> lists = loadDirections1();
            loadDirsToComboBox(c, lists, getText);
        }

        /// <summary>
        /// Builds a name, INN and KPP grid from local Abonent objects. Each object is added to
        /// g.List right after its row, so a row index equals its list index, which askPredstInn
        /// relies on. Returns an empty grid, not null, for an empty list.
        /// </summary>
        private GridSort getArrayOfKO_predsts1( List<Abonent> abnList)
        {
            GridSort g = new CommonWpfLib.components.gridsort.GridSort(new string[] { "Название", "ИНН", "КПП" });
            g.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            foreach (var dic in abnList)
            {
                g.addValues(new string[] { dic.Name, dic.Inn, dic.Kpp }, false);
                g.List.Add(dic);
            }
            return g;

        }

        private GridSort getArrayOfKO_predsts(DinamicSQL sql2)
        {
            log("получаем из базы КО всех представляемых лиц...");
            // Only active represented persons are read: not deleted, not blocked, and of type
            // ПредстЛицо.
            var l = sql2.ExecuteQuery("select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit)  and abn_type='ПредстЛицо'");
            log("найдено: "+l.Count);
            // Null tells callers there are no represented persons, and they report that and stop.
            if (l.Count == 0)
            {
                return null;
            }

            GridSort g = new CommonWpfLib.components.gridsort.GridSort(new string[] { "Название", "ИНН","КПП" });
            g.VerticalAlignment = System.Windows.VerticalAlignment.Top;

            foreach (var dic in l)
            {
                object kpp;
                try
                {
                    // A row whose KPP lookup throws is skipped entirely, adding neither a grid row
                    // nor a list item, so indexes stay aligned.
                    kpp = getFromMap(null, "КПП", dic);
                }
                catch (Exception ex)
                {
                    continue;
                }
                // The INN column shows ABN_CODE, which is the code the caller later copies into
                // the chosen abonent's Inn.
                g.addValues(new string[] { dic["ABN_NAME"] as string, dic["ABN_CODE"] as string,kpp as string },false);
                // The raw row dictionary is stored, so the grid returns that dictionary when a row
                // is chosen.
                g.List.Add(dic);
            }

            return g;
        }

        /// <summary>
        /// Shows the modal picker with a bold prompt and the grid. A double click presses OK, and a
        /// row click enables OK once a current row exists. On OK it returns g.List at the current
        /// row, which is a row dictionary or an Abonent depending on how the grid was built; any
        /// other result returns null.
        /// </summary>
        private object askPredstInn(DinamicSQL sql2, GridSort g, string txt)
        {
            WinAskPredst w = new WinAskPredst();
            w.Owner = this;
            WpfFormsLib.engineLib.setIconAndBackground(w);
            w.Title = "Список организаций";
            w.Width = w.MinWidth=640;
            w.Height = 480;
            var tb = new TextBlock();
            tb.Margin = new Thickness(5);
            tb.Text = txt+":";
            tb.FontWeight = FontWeights.Bold;
            tb.TextWrapping = TextWrapping.Wrap;
            w.setText(tb);


            w.initWithScroll(g);
            g.MouseDoubleClick += (x) =>
            {
                w.pressOK();
            };
            g.OnRowClick += (rr) =>
            {
                if (g.RowCurrent >= 0)
                {
                    w.okButtEnab(true);
                }
            };

            var b0 = w.ShowDialog();
            if (b0 == true)
            {
                object a = g.List[g.RowCurrent];
                return a;
            }
            return null;
        }


        /// <summary>
        /// Matches either Windows-authentication marker by exact, case-sensitive substring.
        /// </summary>
        bool IsIntegratedSecurity(string connStringWithoutLogin)
        {
            return connStringWithoutLogin.Contains("Integrated Security=SSPI") || connStringWithoutLogin.Contains("Trusted_Connection=yes");
        }

        /// <summary>
        /// For Windows authentication it takes the current user name and an empty password without
        /// asking. Otherwise it shows WinSQLLikeKO prefilled with conn and returns the marker
        /// "CANCEL_CONNECT" if that dialog does not end with OK. The credentials are then appended:
        /// "Server=s;Database=d" with login u and password p becomes "Server=s;Database=d;;;user
        /// id=u ; password=p; ".
        /// </summary>
        string getLoginPasw(string conn, bool isForKO,out string login)
        {
            login = null;
            string log=null;
            string pas = null;
            if (IsIntegratedSecurity(conn))
            {
                pas = "";
                log = Environment.UserName;
            }
            else
            {
                string txt = "Введите параметры подключения к БД " + WpfFormsLib.engineLib.KO_14 + " для получения реквизитов текущей организации";
                WinSQLLikeKO sqlPars = new WinSQLLikeKO();
                WpfFormsLib.engineLib.setIconAndBackground(sqlPars);
                // The explanatory text about reading company details is shown only for the
                // reporting database.
                if(isForKO)
                    sqlPars.setExtraText(txt);
                sqlPars.setBottomBrush(null);
                sqlPars.Owner = this;
                ConnHelper ch = new ConnHelper(conn);
                sqlPars.setConnStr(conn);
                if (sqlPars.ShowDialog() != true) {
                    return "CANCEL_CONNECT";
                }
                log = sqlPars.Login;
                pas = sqlPars.Password;
            }
                   

            conn = conn+ string.Format(";;;user id={0} ; password={1}; ", log, pas);

            login = log;

            return conn;

        }

        /// <summary>
        /// Writes every abonent row as "id, name, type", one per line, in a single log call.
        /// </summary>
        private void printAbonents(DinamicSQL sql2)
        {
            var l = sql2.ExecuteQuery("select * from abonents");
            var sb = new StringBuilder();
            foreach (var dic in l)
            {
                var s = string.Format("{0}, {1}, {2}", dic["ABN_ID"], dic["ABN_NAME"], dic["ABN_TYPE"]);
                sb.AppendLine(s);
            }
            log(sb.ToString());
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal in query text; O'Neil
        /// becomes O''Neil, and null passes through.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns an existing local client, a restored one, or a newly created and saved one. It
        /// returns null when connecting is cancelled, no choice is made or creation is declined.
        /// typeKO receives the row's ABN_TYPE, and a non-numeric or unknown id throws.
        /// </summary>
        private Abonent getAbnFromKObase(string abnId,out string typeKO)
        {
            log("---------- пробуем загрузить абонента из базы КО. AbnId="+abnId);
            typeKO = null;
            bool isMS;
            var connFromCO = CommonLib.util.COHelper.getConnString(out isMS);
            // The companion product name is copied first so that later dialogs and messages show
            // it.
            if (!string.IsNullOrWhiteSpace(CommonLib.util.COHelper.productName))
            {
                WpfFormsLib.engineLib.KO_14 = CommonLib.util.COHelper.productName;
            }
            // A null connection string means there is no companion database, so null is returned
            // and typeKO stays null.
            if (connFromCO == null)
                return null;
            DinamicSQL ds;
            if (isMS)
            {
                log("соединение с сервером MS SQL");
                var conn = connFromCO;
                // Each failed testConnection shows the error and asks for the login again. The
                // loop ends on a successful test, when the dialog is cancelled, which makes
                // getConnStrWithPassword return null, or when Windows authentication, which has
                // no dialog, fails.
                while (true)
                {
                    string log;
                    bool isNtAutoriz;
                    connFromCO = getConnStrWithPassword(conn,true,out log, out isNtAutoriz);
                    if (connFromCO == null)
                    {
                        return null;
                    }
                    ds = new DinamicSQL(connFromCO, MyDBType.MSSQL);
                    try
                    {
                        ds.testConnection();
                    }
                    catch (Exception ex)
                    {
                        string tell = String.Format("Ошибка соединения с БД: {0} Возможно, Вы ввели неправильный логин/пароль.", ex.Message);
                        WpfFormsLib.engineLib.tell(tell);
                        if (isNtAutoriz) return null;
                        continue;
                    }
                    break;
                }

            }
            else
            {
                // A trailing semicolon is ensured before the options are appended, so "Data
                // Source=x.mdb" becomes "Data Source=x.mdb; mode=Read Only; temp path='…'; temp
                // file max size='4091'".
                connFromCO = connFromCO.Trim();
                if (!connFromCO.EndsWith(";")) connFromCO = connFromCO + ";";
                string addToConn = string.Format(" mode=Read Only; temp path='{0}'; temp file max size='4091'", WpfFormsLib.engineLib.getFull_CU_pathOnly());                    
                connFromCO = connFromCO + addToConn;
                ds = new DinamicSQL(connFromCO, MyDBType.JETDB);
                // Path.Combine returns InitialCatalog unchanged when it is already an absolute
                // path; otherwise it is resolved against the application folder.
                var dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ds.InitialCatalog);
                DinamicSQL.UpgradeTo40IfNecessary(connFromCO, dbPath);
            }
            // Any "password = …" value up to the next semicolon is masked in the log, matched
            // without regard to case.
            log("строка соединения: " + Regex.Replace(connFromCO, @"password\s*=[^;]*", "password=***", RegexOptions.IgnoreCase));
            long abnIdNum;
            // Parsing to long keeps the id text out of the query. A non-numeric id gets the same
            // not-found message as a missing row.
            if (!long.TryParse(abnId, out abnIdNum))
                throw new Exception("Не найдено в базе КО абонентов по идентификатору: " + abnId);
            var masArr = ds.ExecuteQuery("select * from abonents where abn_id=" + abnIdNum);
            if (masArr.Count == 0)
                throw new Exception("Не найдено в базе КО абонентов по идентификатору: " + abnId);
            // ABN_CARD_ID serves as the INN for all later matching; an empty value takes the
            // no-INN path below.
            var innFromKO = masArr[0]["ABN_CARD_ID"] as string;
            log("получен ABN_CARD_ID: "+innFromKO);
            typeKO = masArr[0]["ABN_TYPE"] as string;

            Abonent abnPred = null;
            bool isUP = false;
            // Only НП rows are checked for representative mode. bool.TryParse leaves isUP false
            // for anything except "true" or "false" text in any case.
            if (typeKO == TYPE_NP)
            {
                log("тип полученного абонента: "+ typeKO);
                var ii = getRef(null, "РежимУП", masArr, typeKO);
                bool.TryParse(ii, out  isUP);
                if (isUP)
                {
                    log("режим УП: да");
                    GridSort ar = getArrayOfKO_predsts(ds);
                    if (ar == null)
                    {
                        tellNotFoundPredstLits();
                        return null;
                    }
                    // The placeholders are replaced by the companion product name and a fixed
                    // local product name.
                    string txt = "Выберите налогоплательщика из списка зарегистрированных в ####, для которого Вы собираетесь подготовить отчетность в XXXX и нажмите “Ок” или “Отмена” для выбора соответствующего абонента в XXXX вручную";
                    txt=txt.Replace("####", WpfFormsLib.engineLib.KO_14);
                    txt=txt.Replace("XXXX", "КОМИТА УЧЕТ");
                    log("предлагаем выбрать ПЛ из КО...");
                    // The grid holds row dictionaries, hence the cast below. Cancelling leaves
                    // abnPred null, and the flow then reaches the representative-mode branch
                    // further down.
                    var d = askPredstInn(ds, ar, txt);
                    if (d != null)
                    {
                        var dddd = d as Dictionary<string, object>;
                        abnPred = getAbnFromRecord(dddd, ds);
                        // The chosen person's Inn is set to that row's ABN_CODE, which is the
                        // value findPreds compares against local clients.
                        if (abnPred != null)
                            abnPred.Inn = dddd["ABN_CODE"] as string;
                       
                    }
                    else
                    {
                        log("результат: NULL");
                    }
                }
            }

            Abonent abn = null;
            Abonent abnKO;
            // ask holds the bracketed text for prompts. When there is no INN it keeps "1", and
            // that text fills the create prompt.
            var ask = "1";
            string askText = "Абонент {0} не найден в базе. Хотите создать его?";
            if (string.IsNullOrWhiteSpace(innFromKO))
            {
                log("абонент без ИНН");
                // какие-то абоненты в базе с типов "КлиентФСС" или "Страхователь"
                abnKO = getAbnFromRecord(masArr, ds);
            }
            else
            {
                List<Dictionary<string, object>> listAllByName;
                bool istFlCorrected=false;
                ComboBox cbActiveName, cbAllName;
                // НП rows are matched by card INN alone. Other types also take ПредстЛицо rows
                // whose ABN_CODE equals the INN, and clearPredstIfNeeded drops one of those when
                // an НП row is present, which becomes abnKO.isUP.
                if (typeKO == TYPE_NP)
                {
                    var sq = String.Format("select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit)  and ABN_CARD_ID='{0}' ",  escapeSql(innFromKO));
                    listAllByName = ds.ExecuteQuery(sq);
                }
                else
                {
                    var sq = String.Format("select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit)  and (ABN_CARD_ID='{0}' or (abn_type='ПредстЛицо' and abn_code='{0}') )",escapeSql(innFromKO));
                    listAllByName = ds.ExecuteQuery(sq);
                    istFlCorrected = this.clearPredstIfNeeded(listAllByName);
                }
                log("найдено всего абонентов с таким же inn: "+listAllByName.Count);

                // The whole list goes to getAbnFromRecord, so different fields can come from rows
                // of different types.
                abnKO = getAbnFromRecord(listAllByName,ds);
                abnKO.isUP = istFlCorrected;
                ask = getTextToAsk(abnKO);
                 // cbAllName includes deleted clients, while cbActiveName keeps only those without
                 // DateDeleted. Comparing matches in both lists shows whether only a deleted
                 // client exists.
                 cbAllName = getComboWithAbonents(true);
                 cbActiveName = new ComboBox();
                foreach (Abonent item in cbAllName.Items)
                {
                    if (!item.DateDeleted.HasValue)
                    {
                        cbActiveName.Items.Add(item);
                    }
                }

            // For a chosen person it looks for a local client with that person's INN whose
            // PredstInn equals the representative's INN. If there is none, it reloads the person's
            // non-НП rows by card INN or ABN_ID and fills the representative fields from abnKO.
            if (abnPred != null)
                {
                    abn = findPreds(cbActiveName,abnPred.Inn, abnKO);
                    if (abn == null)
                    {
                        var sp = string.Format("select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit)  and  ((ABN_CARD_ID='{0}' and ABN_TYPE != 'НП' ) or ABN_ID='{1}') ",
                            escapeSql(abnPred.Inn),escapeSql(abnPred.Id_in_KO));
                     var rp=  ds.ExecuteQuery(sp);
                        var abnPredRec = getAbnFromRecord(rp,ds);
                        abnKO = ClonePredstavitel(abnPredRec, abnKO);

                        ask = getTextToAsk(abnKO);
                    }
                }
                else
                {
                    if (isUP)
                    {
                        log("режим уп, но мы отказались выбирать ПЛ");
                        log("ищем в КУ абонентов с ИНН УП = ИНН УП учетной записи КО14, если находим единственную запись, активируем ее");
                        var np0 = new List<Abonent>();
                        foreach (var item in cbActiveName.Items)
                        {
                            var abn0 = item as Abonent;
                            if (abn0.PredstInn == abnKO.Inn)
                                np0.Add(abn0);
                           
                        }
                        // With no match, abnKO becomes a blank client that keeps only
                        // representative data. ClonePredstavitel on itself copies its own INN,
                        // names and employee into the Predst fields, and ask is built from them
                        // before the own identity fields are cleared.
                        if (np0.Count == 0)
                        {
                            log("в КУ не найдно. создаем");
                            abnKO = ClonePredstavitel(abnKO, abnKO);                   
                            ask = string.Format(" с УП [{0} {1}]", abnKO.Inn, abnKO.NameOrFio);
                            abnKO.Inn = "";
                            abnKO.Kpp = "";
                            abnKO.NaimOrg = "";
                            abnKO.Name = "";
                            abnKO.Fam = "";
                            abnKO.Ima = "";
                            abnKO.Otch = "";
                            abnKO.Ogrn = "";
                            abnKO.Phone = "";
                            abnKO.clearEmplo();
                        }
                        else if (np0.Count == 1)
                        {
                            abn = np0[0];
                            log("в КУ найден 1: "+abn.ToString());
                        }
                        else
                        {
                            log("в КУ найдено больше одного, предлагаем выбрать");
                            // With several clients, the grid holds Abonent objects, so the choice
                            // comes back as an Abonent, and cancelling ends with null.
                            GridSort ar = getArrayOfKO_predsts1(np0);
                            if (ar == null)
                            {
                                tellNotFoundPredstLits();
                                return null;
                            }
                            string txt = string.Format("Выберите представляемое лицо уполномоченного представителя [{0} {1}] из списка зарегистрированных в КОМИТА УЧЕТ, для которого Вы собираетесь подготовить отчетность и нажмите “Ок”", abnKO.Name,abnKO.Inn);
                            log(txt);
                            var d = askPredstInn(ds, ar, txt);
                            if (d == null)
                                {
                                log("выбрано: NULL");
                                return null;
                                }

                            else
                                abn = d as Abonent;
                            log("выбрано: " + abn.ToString());
                        }
                    }
                    else
                    {
                        // abn is the first active match. If only the full list matches, every
                        // match found there is a deleted client, because no active client has this
                        // INN.
                        abn = findAbnInCombo(typeKO,abnKO, cbActiveName, innFromKO);
                        var absBlocked = findAbnInCombo(typeKO, abnKO, cbAllName,innFromKO);
                        if (abn == null && absBlocked != null)
                        {
                            string tell = string.Format("Абонент {0} есть в базе, но помечен удаленным. Хотите его восстановить?", ask);
                            if (WpfFormsLib.engineLib.ask(tell))
                            {
                                // More than one deleted match goes to a selection dialog. A chosen
                                // client is restored through this.sql, and cancelling switches the
                                // prompt to offering a new client.
                                var list = findAbonentsInCombo(typeKO, abnKO, cbAllName, innFromKO);
                                // ищем с учетом НП
                                if (list.Count > 1)
                                    abn = selectAbonentToRestore(list);
                                else
                                    abn = list[0];
                                if (abn != null)
                                    abn.restore(this.sql);
                                else
                                {
                                    askText = "Создать нового абонента {0}?";
                                }
                            }
                            else
                            {
                                askText = "Создать нового абонента {0}?";
                            }
                        }
                    }
                }
            }

            if (abn != null)
            {
                // The directory combo follows the abonent type before the found client is shown.
                this.setDirInComboByAbnType(typeKO);
                showCurrAbonent(abn);
                return abn;
            }
            else
            {
                // On confirmation, WinOrganiz is prefilled with abnKO. With OK, the edited abonent
                // is saved with addAbonentToDB, then initViaXml runs and it is returned. The
                // dialog is closed in finally on every path, and exceptions are rethrown
                // unchanged.
                bool b = WpfFormsLib.engineLib.ask(string.Format(askText, ask));
                if (b)
                {                   
                    var w1 = new WpfFormsLib.classes.nabivalka.abn.WinOrganiz();
                    w1.Owner = this;
                    w1.setVisualActions();
                    w1.showFiasButoonOnOktmo();
                    try
                    {
                        Abonent abn2 =  abnKO;
                        var l = abn2.getListEmplo();
                        w1.init(abn2);

                        if (w1.ShowDialog() == true)
                        {
                            abn2 = w1.getAbonent();
                            this.addAbonentToDB(abn2);
                            abn2.initViaXml();
                            return abn2;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally
                    {
                        w1.Close();
                    }
                }
            }

            return null;
           
        }

        private string getConnStrWithPassword(string conn, bool isForKo1, out string login, out bool isNtAutoriz)
        {
            isNtAutoriz = false;
            if (conn.Contains(@"Integrated Security=SSPI"))
            {
                login = Environment.UserDomainName + "\\" + Environment.UserName;
                isNtAutoriz = true;
                return conn;
            }

            if (!conn.Contains("user id"))
            {
                conn = getLoginPasw(conn, isForKo1,out login);
                if (conn == null || conn == "CANCEL_CONNECT")
                    return null;
            }
            else
            {
                throw  new NotImplementedException("вытаскивание логина из строки подключения");
            }

            return conn;
        }

        /// <summary>
        /// Modal WinAbnSelect; returns the chosen client, or null unless the dialog ends with OK.
        /// </summary>
        private Abonent selectAbonentToRestore(List<Abonent> list)
        {
            var w = new forms.WinAbnSelect(list);
            w.Title = "Выберите абонента, которого хотите восстановить";
            if (w.ShowDialog()==true)
            {
                var d = w.getAbonent();
                return d;
            }
            else return null;
        }

        private void tellNotFoundPredstLits()
        {
            WpfFormsLib.engineLib.tell("Не найдено представляемых лиц!");
        }

        /// <summary>
        /// Records the last НП index and the last ПредстЛицо index. When both exist, it removes
        /// that one ПредстЛицо row and returns true. For example, types [НП, ПредстЛицо,
        /// Страхователь] give np=0 and fl=1, row 1 is removed and two rows remain. Other ПредстЛицо
        /// rows are kept.
        /// </summary>
        private bool clearPredstIfNeeded(List<Dictionary<string, object>> listAllByName)
        {
            int np = -1, fl = -1;
           
            for (int i=0;i<listAllByName.Count;i++)
            {
                var ss = listAllByName[i]["ABN_TYPE"] as string;
                if (ss == TYPE_NP)
                    np = i;
                if (ss == "ПредстЛицо")
                    fl = i;
            }
            var b = false;
            if (fl != -1 && (np != -1))
            {
                listAllByName.RemoveAt(fl);
                b = true;
            }

            return b;
        }

        /// <summary>
        /// Uses the same active-row filter as the НП branch of getAbnFromKObase.
        /// </summary>
        private List<Dictionary<string,object>> getSameAbonentsByAbnCard(DinamicSQL sql2, string inn)
        {
            // выбираем всех абонентов по в карточке котрых содержится данный ИНН
            var sq = String.Format("select * from abonents where abn_deleted=cast(0 as bit) and abn_blocked=cast(0 as bit)  and ABN_CARD_ID='{0}' ", escapeSql(inn));
            var masArr = sql2.ExecuteQuery(sq);
            return masArr;
        }

        /// <summary>
        /// Gives "[INN name]", for example "[1234567890 Name]", for insertion into prompts.
        /// </summary>
        private string getTextToAsk(Abonent abnFromKO)
        {
            var txt = string.Format("[{0} {1}]", abnFromKO.Inn,abnFromKO.NameOrFio);
            return txt;
        }

        /// <summary>
        /// Fills the representative fields of abnPredst itself and returns that same instance, not
        /// a copy. A 12-character INN takes the name parts; any other length takes the KPP and
        /// organisation name, so a 10-digit INN uses KPP. The first employee entry supplies the
        /// representative's own name parts.
        /// </summary>
        private Abonent ClonePredstavitel(Abonent abnPredst,Abonent abnKO)
        {
            var abn = abnPredst;
            abn.PredstInn = abnKO.Inn;
            abn.PredstOgrn = abnKO.Ogrn;
            if (abnKO.Inn.Length == 12)
            {
                abn.PredstIma = abnKO.Ima;
                abn.PredstOtch = abnKO.Otch;
                abn.PredstFam = abnKO.Fam;
            }
            else
            {
                abn.PredstKpp = abnKO.Kpp;
                abn.PredstNaimOrg = abnKO.Name;
            }
            abn.isUP = true;
            var l = abnKO.getListEmplo();
            if (l.Count > 0)
            {
                abn.PredstFamUL = l[0][0];
                abn.PredstImaUL = l[0][1];
                abn.PredstOtchUL = l[0][2];
            }
            
            return abn;
        }
        /// <summary>
        /// Returns the first client whose Inn equals innPredst and whose PredstInn equals the
        /// representative's INN, or null.
        /// </summary>
        private Abonent findPreds(ComboBox cb, string innPredst, Abonent aTemp)
        {
            var absss = new List<Abonent>();
            foreach (Abonent item in cb.Items)
            {
                if (item.Inn == innPredst && item.PredstInn==aTemp.Inn)
                {
                    absss.Add(item);
                }
            }
            if (absss.Count > 0)
                return absss[0];
            return null;
        }

        /// <summary>
        /// Returns the first candidate from findAbonentsInCombo, or null when there is none.
        /// </summary>
        private Abonent findAbnInCombo(string typeKO,Abonent aTemp, ComboBox cb, string inn)
        {
            var l = findAbonentsInCombo(typeKO,aTemp, cb, inn);
            if (l.Count > 0)
                return l[0];
            else
                return null;
        }

        /// <summary>
        /// Filters by INN, then narrows by the type's second key. If narrowing leaves nothing, all
        /// INN matches are returned. For two clients with INN 1234567890 and KPP 111 and 222, an НП
        /// with KPP 222 yields the second, and KPP 333 yields both. An unknown type throws only
        /// when some INN matched.
        /// </summary>
        private List<Abonent> findAbonentsInCombo(string typeKO, Abonent aTemp, ComboBox cb, string inn)
        {
            var absss = new List<Abonent>();
            foreach (Abonent item in cb.Items)
            {
                if (item.Inn == inn )
                {
                    absss.Add(item);
                }
            }
            if (absss.Count > 0)
            {
                List<Abonent> ll;
                
                if (typeKO == TYPE_NP)
                {
                    ll =  absss.Where(a => a.Kpp == aTemp.Kpp).ToList();
                }
                else if (typeKO == "КлиентФСС")
                {
                    ll = absss.Where(a => a.FssRegNom == aTemp.FssRegNom).ToList();
                }
                else if (typeKO == "Страхователь")
                {
                    ll = absss.Where(a => a.PfrRegNom == aTemp.PfrRegNom).ToList();
                }
                else if (typeKO == "Респондент")
                {
                    ll = absss.Where(a => a.Okpo == aTemp.Okpo).ToList();
                }
                else
                    throw new Exception("Неизвестный тип абонента в КО: " + typeKO);
                return ll.Count>0?ll:absss;
            }
            else
                return absss;
        }

        /// <summary>
        /// Wraps a single row so the list overload handles it.
        /// </summary>
        private Abonent getAbnFromRecord(Dictionary<string, object> map, DinamicSQL sql2)
        {
            var l = new List<Dictionary<string, object>>();
            l.Add(map);
            return getAbnFromRecord(l, sql2);
        }

        /// <summary>
        /// Builds an Abonent from the rows by reading each field through getRef with a type name.
        /// Any exception inside is replaced by one generic message.
        /// </summary>
        private Abonent getAbnFromRecord( List<Dictionary<string,object>> list1, DinamicSQL sql2)
        {
            try
            {
                var abn = new Abonent();

                abn.Phone = getRef(null, "ExtInfo/PhoneNumber", list1, TYPE_NP);
                abn.Inn = getRef("ABN_CODE", null, list1, TYPE_NP);                
                // Without an INN, the first row whose type is neither НП nor ПредстЛицо supplies
                // ABN_CARD_ID, and the loop stops at that row.
                if (String.IsNullOrWhiteSpace(abn.Inn))
                {
                    var l = new List<Dictionary<string, object>>();
                    foreach (Dictionary<string, object> item in list1)
                    {
                        var cc = item["ABN_TYPE"] as string;
                        if (cc == TYPE_NP || cc== "ПредстЛицо")
                        {
                            continue;
                        }
                        l.Add(item);
                        break;
                    }
                    if (l.Count > 0)
                        abn.Inn = getFromMap("ABN_CARD_ID", null, l[0]);
                }
                
                abn.Id_in_KO = getRef("ABN_ID", null, list1, TYPE_NP);
                abn.Kpp = getRef(null, "КПП", list1, TYPE_NP);
                abn.Ogrn = getRef(null, "ExtInfo/OGRN", list1, TYPE_NP);
                abn.Taxcode1 = getRef(null, "КодНО", list1, TYPE_NP);
              
                var wn = getRef(null, "WarrantNum", list1, "ПредстЛицо");
                var wd = getRef(null, "WarrantFromDate", list1, "ПредстЛицо");
                // The warrant text is built when either part is not empty, so number 15 gives
                // "Доверенность № 15 от " followed by the date text.
                if (wn != "" || wd != "")
                {
                    abn.PredstNaimDoc = string.Format("Доверенность № {0} от {1}", wn, wd);
                }
                // The tax office name is looked up by code in the AGENCIES reference category
                // under REF_VALUE, matching the upper-case column keys used throughout.
                if (!String.IsNullOrWhiteSpace(abn.Taxcode1))
                {
                    var q1 = sql2.ExecuteQuery(String.Format("select ref_value from [reference] where REF_CATEGORY='AGENCIES' and ref_key='{0}'",
                        escapeSql(abn.Taxcode1)));
                    if (q1.Count > 0)
                    {
                        abn.Taxcode1Name = q1[0]["ref_value".ToUpper()] as string;
                    }
                }
                

                abn.Okpo = getRef("ABN_CODE", "", list1, "Респондент");
                abn.PfrRegNom = getRef("ABN_CODE", null, list1, "Страхователь");
                abn.PfrCodeTO = getRef("", "КодУчасткаПФР", list1, "Страхователь");
                abn.FssRegNom = getRef("ABN_CODE", null, list1, "КлиентФСС");

                // The director and accountant are added through the list from getListEmplo only
                // when their first element is not blank.
                var lEmplo = abn.getListEmplo();
                var gen = getGendir(list1);
                if (!String.IsNullOrWhiteSpace(gen[0]))
                    lEmplo.Add(gen);
                var buhg = getBuhgal(list1);
                if (!String.IsNullOrWhiteSpace(buhg[0]))
                    lEmplo.Add(buhg);
                var name2 = list1[0]["ABN_NAME"] as string;
                // A 12-character INN is treated as a person, with name parts taken from the
                // director entry; otherwise the first row's ABN_NAME becomes Name. A null Inn
                // makes Length throw, which surfaces as the generic error.
                if (abn.Inn.Length == 12)
                {
                    var k = gen;
                    abn.Fam = k[0];
                    if (k.Length > 1)
                    {
                        abn.Ima = k[1];
                    }
                    if (k.Length > 2)
                    {
                        abn.Otch = k[2];
                    }
                }
                else
                {
                    abn.Name = name2;
                    
                }
                return abn;
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка получения данных абонента из Комита Отчет!");
            }
         
        }
    }
}
