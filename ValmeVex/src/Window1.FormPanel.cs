/*
 * Keeps the report catalogue, the form list and the data-entry panel in step. It adds a [form] row
 * for every processor from refHelper that has no matching entry in listFormInfo, and filters
 * processors by the selected period and year. It opens a form in a PanelNabivalka placed in grid2.
 * Opening a form reads and writes DOC_BLOCKINGS rows keyed by form, period, correction and
 * abonent, so only one user and workstation edits a document at a time; anyone else gets read-only
 * mode or, if allowed, may clear the lock. Closing the panel deletes its lock row, switches back
 * to the list view and saves the hierarchy width.
 */
using CommonLib;
using System;
using System.Linq;
using System.Windows.Documents;
using System.Collections.Generic;
using CommonLib.SQL;
using CommonWpfLib;
using ValmeVex.forms;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using WpfFormsLib.classes;
using System.Data;
using System.Xml;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.forms;
using System.Runtime.CompilerServices;
using WpfFormsLib;


namespace ValmeVex
{
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
	public partial class Window1 : Window
	{
		/// <summary>
		/// Sets FormInfo.IsOld for every form in listFormInfo. ProcInfoRosstat forms are grouped by
		/// OKUD, idf, idp and region, and in each group of two or more, every form except the one
		/// with the latest DatePrikaz is marked old. Other forms take the flag from their optional
		/// "old" XML attribute.
		/// </summary>
		void setOldToRS()
		{
			Dictionary<string, List<FormInfo>> rstats = new Dictionary<string, List<FormInfo>>();
			foreach(var fi in listFormInfo)
			{
				if(fi.ProcInfo is ProcInfoRosstat)
				{
					ProcInfoRosstat pr = fi.ProcInfo as ProcInfoRosstat;
					// For example, OKUD X, idf 1, idp 2 and region 3 give the key "X_1_2_3"; forms
					// sharing a key count as versions of one report.
					string key = string.Format("{0}_{1}_{2}_{3}", pr.OKUD, pr.idf, pr.idp, pr.region);
					if (rstats.ContainsKey(key))
						rstats[key].Add(fi);
					else
						rstats.Add(key, new List<FormInfo>() { fi });
				}
				else
				{
					// A missing attribute means not old; a value other than true or false
					// (case-insensitive) makes bool.Parse throw FormatException.
					XmlAttribute attr = fi.ProcInfo.Node.Attributes["old"];
					fi.IsOld = attr != null && bool.Parse(attr.Value);
				}
			}
			foreach (var kvpFiList in rstats)
			{
				// A group with a single form is skipped, so that form keeps whatever IsOld value
				// it already had.
				if (kvpFiList.Value.Count > 1)
				{
					// Sorts newest first, so index 0 is the current version. List.Sort is not
					// stable, so between equal DatePrikaz values the survivor is not fixed.
					kvpFiList.Value.Sort((f1, f2) =>
					{
						ProcInfoRosstat pir1 = f1.ProcInfo as ProcInfoRosstat;
						ProcInfoRosstat pir2 = f2.ProcInfo as ProcInfoRosstat;
						return pir2.DatePrikaz.CompareTo(pir1.DatePrikaz);
					});
					// With three versions whose order dates run A later than B later than C, only
					// A keeps its flag; B and C become old.
					for (int i = 0; i < kvpFiList.Value.Count; i++)
					{
						if (i != 0)
                            kvpFiList.Value[i].IsOld = true;
					}
				}
			}
        }

        /// <summary>
        /// Returns a new combo filled with abonents; manageAbonents_Click passes it to WinAbnSelect
        /// as a factory.
        /// </summary>
        ComboBox getComboWithKUabonents(bool withDeleted)
        {
            ComboBox cb = new ComboBox();
            loadAbonentsToCombo(cb, withDeleted);
            return cb;
        }

        void loadAbonentsToCombo(ComboBox cbAbonents1, bool withDeleted)
        {
            loadAbonentsToCombo(sql, cbAbonents1, withDeleted);
        }

        /// <summary>
        /// All loading is delegated to engineLib; this overload lets a caller supply its own
        /// connection instead of the window's sql.
        /// </summary>
        static void loadAbonentsToCombo(DinamicSQLGeneric sqlLocal, ComboBox cbAbonents1, bool withDeleted)
        {
			engineLib.loadAbonentsToCombo(sqlLocal, cbAbonents1, withDeleted);
        }

        /// <summary>
        /// currAbnId is used as a list position, not as a database id. If setting it throws, the
        /// first item is selected instead; -1 also means the first item.
        /// </summary>
        void loadAbonentsFromDB(ComboBox cbAbonents1, bool with)
        {
            loadAbonentsToCombo(cbAbonents1, with);
            if (cbAbonents1.Items.Count > 0)
            {
                if (currAbnId != -1)
                    try
                    {
                        cbAbonents1.SelectedIndex = currAbnId;
                    }
                    catch (Exception)
                    {
                        cbAbonents1.SelectedIndex = 0;
                    }
                else
                    cbAbonents1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Linear, case-sensitive search on Name that returns the first match; fi1 is null when the
        /// method returns false.
        /// </summary>
        bool isFormExistInbase(string formName, out FormInfo fi1)
        {
            foreach (var fi in listFormInfo)
            {
                if (formName == fi.Name)
                {
                    fi1 = fi;
                    return true;
                }
            }
            fi1 = null;
            return false;
        }

        /// <summary>
        /// Inserts one [form] row named by the processor identifier, with NULL year and delete
        /// date. The direction is stored as the short type name of getDirection() and the creation
        /// time comes from the server's getdate(). Only the affected row count is logged; the new
        /// id is not read back.
        /// </summary>
        void addFormToBase(ProcInfo proc1, DinamicSQLGeneric sql)
        {
            string id = proc1.getIdentifier();

            engineLib.log("добавляем в базу форму [" + id + "]", false);
            string q = @"insert into [form] 
([form_NAME],[form_year],[form_direction],[form_create_date],[form_delete_date])
values ('{0}', NULL,  '{1}', getdate(), NULL )";
            q = string.Format(q, escapeSql(id), escapeSql(proc1.getDirection().GetType().Name));
            int i = sql.ExecuteNonQuery(q);
            engineLib.log("добавлено: " + i, false);
        }

        /// <summary>
        /// Rebuilt on every read: the "doc" subfolder of the path that
        /// engineLib.getFull_CU_pathOnly() returns.
        /// </summary>
        string DirWithFormsFullPath
        {
            get
            {
                string str1 = engineLib.getFull_CU_pathOnly();
                string str3 = System.IO.Path.Combine(str1, "doc");
                return str3;
            }
        }

        void loadProcessors()
        {

        }

        /// <summary>
        /// Uses the name of the first Rosstat form as a format probe. If it splits on '_' into
        /// exactly three parts, every Rosstat form is renamed to Name + "__" + Prikaz, both in
        /// memory and in [form] by form_id. "A_B_C" with Prikaz P becomes "A_B_C__P", which splits
        /// into five parts, so a second run leaves the names alone.
        /// </summary>
        void refreshRosstatFormsIfNeeded()
        {
            int cntDel = 0;
            foreach (var fi in listFormInfo)
            {
                if (fi.ProcInfo is ProcInfoRosstat)
                {
                    string[] parts = fi.Name.Split('_');
                    cntDel = parts.Length;
                    break;
                }
            }
            // No Rosstat forms at all means there is nothing to check or rename.
            if (cntDel == 0)
                return;
            int cnt = 0;
            if (cntDel == 3)
            {
                List<FormInfo> forms = listFormInfo.Where(f => f.ProcInfo is ProcInfoRosstat).ToList();
                int cntru = 0;
                try
                {
                    for (int i = 0; i < forms.Count; i++)
                    {
                        FormInfo fi = forms[i];
                        string identifOld = fi.ProcInfo.getIdentifier();
                        
                        string identifNew = fi.Name + "__" + fi.ProcInfo.Prikaz;
                        string str1 = string.Format("update [form] set form_name='{0}' where form_id={1}", escapeSql(identifNew), fi.Id);
                        // The in-memory name changes before the UPDATE runs; if that statement
                        // throws, the exception propagates after this form's name has already
                        // changed.
                        fi.setName(identifNew);
                        int a = this.sql.ExecuteNonQuery(str1);
                        cnt += a;

                        // Reports 1-based progress out of the number of Rosstat forms; the finally
                        // block resets progress whether or not the loop finishes.
                        progr(cntru + 1, forms.Count);
                        cntru++;
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
                finally
                {
                    progr(0, 100);
                }
            }
        }

        void progr(int v, int m)
        {
        }

        /// <summary>
        /// Runs the Rosstat rename first, so the names compared below already have their renamed
        /// form. It then inserts a row for each processor whose identifier matches no Name in
        /// listFormInfo and returns how many rows were inserted. listFormInfo is not updated by
        /// these inserts, so the check only sees forms that existed before the call.
        /// </summary>
        int loadFormsToDB()
        {
            refreshRosstatFormsIfNeeded();

            log("добавляем недостающие формы в базу...");
            List<ProcInfo> a = getProcList();
            int cnt = 0;
            foreach (var proc in a)
            {
                string id = proc.getIdentifier();
                FormInfo fi;
                bool isExist = isFormExistInbase(id, out fi);
                if (!isExist)
                {
                    addFormToBase(proc, sql);
                    cnt++;
                }
            }
            log("добавлено в базу: " + cnt.ToString());
            return cnt;
        }

        List<ProcInfo> getProcList()
        {
            var proceads = refHelper.getProcInfoList();
            return proceads;
        }

        /// <summary>
        /// Groups processors by the runtime type of their Dir; within each list the order of
        /// getProcList() is kept.
        /// </summary>
        Dictionary<Type, List<ProcInfo>> loadDirections1()
        {
            var dic = new Dictionary<Type, List<ProcInfo>>();

            List<ProcInfo> proceads = getProcList();
            foreach (var ppp in proceads)
            {
                Type typ = ppp.Dir.GetType();
                if (dic.ContainsKey(typ))
                    dic[typ].Add(ppp);
                else
                {
                    List<ProcInfo> li = new List<ProcInfo>();
                    li.Add(ppp);
                    Type tt = ppp.Dir.GetType();
                    dic.Add(tt, li);
                }
            }
            return dic;
        }

        /// <summary>
        /// Reads a Periods value from the Tag of the ComboBoxItem selected in cbPeriods and throws
        /// when nothing is selected.
        /// </summary>
        Periods getSelectedPeriodOld()
        {
            if (cbPeriods.SelectedItem == null)
                throw new Exception("Не выбран период");
            Periods perd = (Periods)(cbPeriods.SelectedItem as ComboBoxItem).Tag;
            return perd;
        }

        PeriodItem getSelectedPeriod()
        {
            return getSelectedPeriod(true);
        }

        /// <summary>
        /// With cry true, an empty selection throws; with cry false it returns null. While
        /// cbPeriods1 is disabled, the fixed PeriodItem for PerCat.Net number 1 is returned
        /// whatever is selected. A selected item that is not a PeriodItem yields null.
        /// </summary>
        PeriodItem getSelectedPeriod(bool cry)
        {
            if (cbPeriods1.SelectedItem == null)
            {
                if (cry)
                    throw new Exception("Не выбран период");
                else
                    return null;
            }
            if(cbPeriods1.IsEnabled == false)
            {
                PeriodItem pi = PeriodItem.getPeriodItem(PerCat.Net, 1);
                return pi;
            }

            var p = cbPeriods1.SelectedItem as PeriodItem;
            return p;
        }

        /// <summary>
        /// int.Parse throws FormatException if the selected year text is not a whole number.
        /// </summary>
        int getSelectedYearInt()
        {
            string year = getSelectedYear();
            return int.Parse(year);
        }

        /// <summary>
        /// Pairs the selected period with the year from cbYear1; it throws when no period is
        /// selected or the year is not numeric.
        /// </summary>
        PeriodInfo getSelectedPeriodInfo()
        {
            var p = getSelectedPeriod();
            string year = cbYear1.SelectedValue as string;
            int yearInt = int.Parse(year);
            var pi = new PeriodInfo(p, yearInt);
            return pi;
        }

        
        /// <summary>
        /// Inactive processors are rejected before the period is even read. Otherwise the whole
        /// selected period must lie inside the processor's range, from PeriodStart.dateStart to
        /// PeriodEnd.dateEnd. It must also not be one of the processor's excluded periods, and the
        /// year must pass IsGoodYear. A processor valid from year N to year N+1 therefore rejects
        /// any period in year N+2 through okEnd.
        /// </summary>
        bool filterPrimary(ProcInfo proc)
        {
            if (!proc.IsActive())
                return false;

            var pi = getSelectedPeriodInfo();
            bool okStart = pi.dateStart >= proc.PeriodStart.dateStart;
            bool okEnd = pi.dateEnd <= proc.PeriodEnd.dateEnd;
            bool goodExclude = !proc.isCurrentPeriodMustBeExclude(pi);

            bool ok = okStart && okEnd && goodExclude;

            if (ok && proc.IsGoodYear(pi.Year))
                return true;
            return false;
        }

        /// <summary>
        /// After the primary filter, the processor must support the selected period. If it also
        /// carries period filters, the key "&lt;period name&gt;-&lt;year&gt;" must be among them;
        /// with period P and year Y the key is "P-Y".
        /// </summary>
        bool isGoodFormByFilter(ProcInfo proc)
        {
            bool ok1 = filterPrimary(proc);
            if (!ok1)
                return false;
            var perd = getSelectedPeriod();
            bool isPeriodExist = proc.IsPeriodExist(perd);

            if (isPeriodExist && proc.IsHasPeriodFilters)
            {
                string fullPefriod = perd.Name + "-" + getSelectedYear();
                return proc.containsFilter(fullPefriod);
            }
            return isPeriodExist;
        }

        /// <summary>
        /// Builds a &lt;filters&gt; element with one &lt;item name code/&gt; per entry and a line
        /// break after each item. Keys and values are written as they are, so they must not contain
        /// a single quote, '&lt;' or '&amp;' for the result to be well-formed XML.
        /// </summary>
        string createTextForRef(Dictionary<string, string> mapFilterExtra)
        {
            StringBuilder refFilter = new StringBuilder("<filters>");
            foreach (var kvpM in mapFilterExtra)
            {
                refFilter.AppendFormat("<item name='{0}' code='{1}' />\r\n", kvpM.Key, kvpM.Value);
            }
            refFilter.AppendLine("</filters>");
            string text = refFilter.ToString();
            return text;
        }

        /// <summary>
        /// Rebuilds the whole title from the program name and build version each time; the " - s"
        /// suffix is added only when s is not blank.
        /// </summary>
        void showTitle(string s)
        {
            Title = engineLib.getProgName() + ", сборка " + engineLib.VerProg;
            if (!string.IsNullOrWhiteSpace(s))
                Title += " - " + s;
        }

        /// <summary>
        /// A panel is returned only when grid2 holds exactly one child and that child implements
        /// IPanelNabivalka; start always leaves grid2 in that state.
        /// </summary>
        IPanelNabivalka getPanelNabivalka()
        {
            if (grid2.Children.Count == 1)
                if (grid2.Children[0] is IPanelNabivalka)
                    return grid2.Children[0] as IPanelNabivalka;
            return null;
        }

        /// <summary>
        /// Inserts a lock row whose operation text is "open " followed by the login and
        /// workstation, and returns the new BLK_ID taken from sql.Identity. It returns -1 when no
        /// row was inserted and throws NotImplementedException when Identity is not a decimal.
        /// </summary>
        int addBlockRecord(string doc_id)
        {
            string login = "open " + getLoginAndWorkstation();
            int i = sql.ExecuteNonQuery(string.Format("insert into [DOC_BLOCKINGS] ([BLK_DOC_ID],[BLK_USER_ID],[BLK_TIME],[BLK_OPERATION]) values ('{0}', '{1}', getdate(), '{2}')", escapeSql(doc_id), engineLib.user_cu.Id, escapeSql(login)));
            if (i > 0)
            {
                if (sql.Identity is decimal)
                {
                    decimal a = (decimal)sql.Identity;
                    return decimal.ToInt32(a);
                }
                throw new NotImplementedException("тип: " + sql.Identity.GetType().Name);
            }
            return -1;
        }

        /// <summary>
        /// Maps each locked document id to "user/last word of the operation", so an operation "open
        /// A B" by user U gives "U/B". The first row per document wins. Outside SQL Server the map
        /// is always empty.
        /// </summary>
        Dictionary<string, string> getCurrentBlockings()
        {
            Dictionary<string, string> hitop = new Dictionary<string, string>();
            if (!sql.IsMSSQL)
            {
                return hitop;
            }

            string getBlockings = string.Format(@"SELECT BLK_DOC_ID, BLK_OPERATION, USR_ID, USR_NAME FROM [DOC_BLOCKINGS] left outer join [USER] on BLK_USER_ID=[USR_ID]");
            var list = sql.ExecuteQuery(getBlockings);
            foreach (var block in list)
            {
                string id = block["BLK_DOC_ID"].ToString();
                string user = block["USR_NAME"].ToString();
                string op = block["BLK_OPERATION"].ToString();
                if (!hitop.ContainsKey(id))
                    hitop.Add(id, user + "/" + op.Split(' ').Last());
            }
            return hitop;
        }

        /// <summary>
        /// Returns every lock row of the current user across all documents. work is the second
        /// space-separated token of the operation, which for rows written by addBlockRecord is the
        /// first token after "open".
        /// </summary>
        List<BlockUserPair> getAllUserRecords(string doc_id)
        {
            var li = new List<BlockUserPair>();
            string getBlockings = "SELECT BLK_ID,BLK_OPERATION,USR_NAME,USR_ID FROM [DOC_BLOCKINGS] left outer join [USER] on BLK_USER_ID=[USR_ID] " +
                string.Format("where BLK_USER_ID={0} ", engineLib.user_cu.Id);
            var list = sql.ExecuteQuery(getBlockings);
            foreach (var block in list)
            {
                string blId = block["BLK_ID"].ToString();
                string user = block["USR_NAME"].ToString();
                string userId = block["USR_ID"].ToString();
                string op = block["BLK_OPERATION"].ToString();
                string[] params1 = op.Split(' ');
                string work = "";
                if (params1.Length > 1)
                    work = params1[1];
                BlockUserPair bup = new BlockUserPair() { BlockId = blId, UserName = user, UserId = userId, work = work };
                li.Add(bup);
            }
            return li;
        }

        /// <summary>
        /// Same parsing as getAllUserRecords, but limited to rows for one document identifier,
        /// escaped for the literal.
        /// </summary>
        List<BlockUserPair> getBlockRecords(string doc_id)
        {
            var li = new List<BlockUserPair>();
            string getBlockings = string.Format("SELECT BLK_ID,BLK_OPERATION,USR_NAME,USR_ID FROM [DOC_BLOCKINGS] left outer join [USER] on BLK_USER_ID=[USR_ID] where BLK_DOC_ID='{0}' ", escapeSql(doc_id));
            var list = sql.ExecuteQuery(getBlockings);
            foreach (var block in list)
            {
                string blId = block["BLK_ID"].ToString();
                string user = block["USR_NAME"].ToString();
                string userId = block["USR_ID"].ToString();
                string op = block["BLK_OPERATION"].ToString();
                string[] params1 = op.Split(' ');
                string work = "";
                if (params1.Length > 1)
                    work = params1[1];
                BlockUserPair bup = new BlockUserPair() { BlockId = blId, UserName = user, UserId = userId, work = work };
                li.Add(bup);
            }
            return li;
        }

        /// <summary>
        /// Deletes all given rows with one IN list built from BLK_IDs. These are numbers read from
        /// the database, so they are not quoted. start only calls this with a non-empty list.
        /// </summary>
        void clearBlocksByIds(List<BlockUserPair> ids)
        {
            var lis = ids.Select(a => a.BlockId).ToList();
            string joined = string.Join(",", lis);
            int i = sql.ExecuteNonQuery(string.Format("delete from [DOC_BLOCKINGS] where BLK_ID in ({0})", joined));
        }

        /// <summary>
        /// Opens a form with no correction (CorrInfo(-1)), no log mode and no login text.
        /// </summary>
        void start(FormProcGeneric proc1, bool autocalc = false)
        {
            CorrInfo ci = new CorrInfo(-1);
            start(proc1, null, null, ci, autocalc);
        }

        /// <summary>
        /// Opens proc1 in a new PanelNabivalka after settling the lock on its document. Any
        /// exception is sent to runEx instead of propagating to the caller.
        /// </summary>
        void start(FormProcGeneric proc1, string mod, string lo, CorrInfo ci, bool autocalc1 = false)
        {
            try
            {
                lastFormIdeny = proc1.FormInfo.ProcInfo.getIdentifier();
                engineLib.log("идентификатор формы: " + lastFormIdeny, false);

                proc1.Disp = Dispatcher;
                

                engineLib.log("начали start", false);
                FrameworkElement fe;
                Abonent abn = getSelectedAbn(false);
                if (abn == null) return;
                abn.initViaXml();

                #region блокировки
                // Lock key is the form identifier followed by period, correction and abonent id,
                // so the same form for another period or abonent locks separately.
                string blockIdentifier = getFormIdentifierForBlock(proc1.FormInfo);
                int block_id = -1;
                bool isReadOnly = false;
                // Locking is done only on SQL Server; elsewhere block_id stays -1 and the form
                // opens editable.
                if (sql.IsMSSQL)
                {
                    var blocks = getBlockRecords(blockIdentifier);
                    if (blocks.Count > 0)
                    {
                        string curUserAndMachine = getCurUserAndMachine();
                        // Only the first existing row is compared. If it belongs to this user on
                        // this workstation, all rows for the document are replaced by one fresh
                        // lock instead of asking the user.
                        if (blocks[0].UserAndWorkst == curUserAndMachine)
                        {
                            clearBlocksByIds(blocks);
                            block_id = addBlockRecord(blockIdentifier);
                        }
                        else
                        {
                            string whoBlocked = blocks[0].getWhoBlocked();
                            // Users with CanUnblock get Yes/No/Cancel: Cancel returns to the last
                            // form, Yes deletes the other user's rows and takes the lock, No opens
                            // read-only. The others get Yes/No, where No returns to the last form
                            // and Yes opens read-only.
                            if (engineLib.settHelper.CanUnblock)
                            {
                                var res = System.Windows.MessageBox.Show("Форма блокирована другим пользователем" + whoBlocked + ". Снять блокировку?\r\nПредупреждение! Снимайте блокировку, только если уверены, что документ точно не редактируется в данный момент другим пользователем, иначе данные, внесенные другим пользователем после последнего сохранения, могут быть потеряны.\r\nЕсли нажать 'Нет', то документ откроется в режиме просмотра.", "Вопрос", MessageBoxButton.YesNoCancel);
                                if (res == MessageBoxResult.Cancel)
                                {
                                    findLastForm();
                                    return;
                                }
                                if (res == MessageBoxResult.Yes)
                                {
                                    clearBlocksByIds(blocks);
                                    block_id = addBlockRecord(blockIdentifier);
                                }
                                else
                                    isReadOnly = true;
                            }
                            else
                            {
                                var res = System.Windows.MessageBox.Show("Форма блокирована другим пользователем" + whoBlocked + ". Хотите открыть ее в режиме просмотра?", "Вопрос", MessageBoxButton.YesNo);
                                if (res == MessageBoxResult.No)
                                {
                                    findLastForm();
                                    return;
                                }
                                else
                                    isReadOnly = true;
                            }
                        }
                    }
                    else
                    {
                        // No rows means the document is free, so a lock is taken straight away.
                        block_id = addBlockRecord(blockIdentifier);
                    }
                }
                #endregion

                tbRefreshList.Visibility = System.Windows.Visibility.Collapsed;
				bool passCorr = ci.PassCorr;
				// A read-only panel carries block_id -1, so closing it deletes no row.
				fe = new PanelNabivalka(proc1, abn, null, isReadOnly, passCorr);
                ((PanelNabivalka)fe).saverInUser = saverInUserFolder;
                ((PanelNabivalka)fe).LogMode = mod;
                ((PanelNabivalka)fe).LoginAndWorkstationAndPeriod = lo;
                ((PanelNabivalka)fe).setBlockId(block_id, sql);

                ((PanelNabivalka)fe).OnTabLoad += (p) =>
                {
                };
                ((PanelNabivalka)fe).OnCloseForm = closingNabivalka;

                // Replaces whatever grid2 held; getPanelNabivalka depends on the panel being its
                // only child.
                grid2.Children.Clear();
                grid2.Children.Add(fe);
                isEditForm = true;

                // Switches to the editor view, which also disables the abonent menu items until
                // the list is shown again.
                showPAnels(false);
                if (isReadOnly)
                    tbReadOnlyMode.Visibility = Visibility.Visible;
                engineLib.log("закончили start", false);
            }
            catch (Exception ex)
            {
                runEx(ex);
            }
        }

        /// <summary>
        /// The user id is joined directly to the login/workstation text with no separator, e.g. id
        /// 7 followed by that text. The result is compared with BlockUserPair.UserAndWorkst to
        /// recognise the user's own lock.
        /// </summary>
        string getCurUserAndMachine()
        {
            return engineLib.user_cu.Id.ToString() + getLoginAndWorkstation();

        }

        /// <summary>
        /// The login and the workstation as one word, e.g. "user@WS1": lock rows keep it as the
        /// second space-separated token of their operation text.
        /// </summary>
        string getLoginAndWorkstation()
        {
            return ((engineLib.loginCurrent ?? "") + "@" + Environment.MachineName).Replace(" ", "");
        }

        /// <summary>
        /// For example, identifier F, period on form P, correction 0 and abonent 12 give "FP-0-12".
        /// </summary>
        string getFormIdentifierForBlock(FormInfo f)
        {
            string ident = f.ProcInfo.getIdentifier();
            ident += f.PeriodOnForm + "-" + f.Corr + "-" + f.AbnId;
            return ident;
        }

        /// <summary>
        /// Only editable panels own a lock row. The row is deleted by BLK_ID on SQL Server when an
        /// id is set, and the id is then reset to -1 so a second call does nothing.
        /// </summary>
        void deleteBlocking(PanelNabivalka pn)
        {
            if (pn.IsReadOnly == false)
            {
                int blockId = pn.BlockId;
                if (sql.IsMSSQL && blockId != -1)
                {
                    sql.ExecuteNonQuery(string.Format("delete from [DOC_BLOCKINGS] where BLK_ID={0}", blockId));
                }
                pn.setBlockId(-1, sql);
            }
        }

        /// <summary>
        /// Installed as the panel's OnCloseForm. It releases the lock first and, unless the program
        /// is exiting, returns to the list and refreshes it. It then detaches itself and shows the
        /// closed form's abonent as current. For a proc2018_hierar form it saves the hierarchy
        /// width to the user folder settings.
        /// </summary>
        void closingNabivalka(PanelNabivalka pn, bool isExitProg)
        {
            tbReadOnlyMode.Visibility = Visibility.Collapsed;
            deleteBlocking(pn);
            if (isExitProg == false)
            {
                tbRefreshList.Visibility = Visibility.Visible;
                isEditForm = false;
                refreshList();
            }
            pn.OnCloseForm = null;


            showCurrAbonent(pn.getProc().getAbn());

            WpfFormsLib.forms.FormProcGeneric fp = pn.getProc();
            
            var prHiet = (fp as WpfFormsLib.forms.proc2018_hierar);
            if (prHiet != null)
            {
                saverInUserFolder.hierarWidth = prHiet.getHierarWidth();
                saverInUserFolder.save();
            }
        }

        /// <summary>
        /// isListForms true shows the list grid and the upper panels and hides grid2; false does
        /// the reverse. The double negation leaves every abonent menu item enabled exactly when the
        /// list is shown.
        /// </summary>
        private void showPAnels(bool isListForms)
        {
            Visibility vis = isListForms ? Visibility.Visible : Visibility.Collapsed;
            panelUpper.Visibility = vis;
            tbFormsCount.Visibility = vis;
            tbLicenseInStatusBar.Visibility = vis;
            bool menuEnabled = !isListForms;
            foreach (MenuItem mi in menuAbonents.Items)
            {
                mi.IsEnabled = !menuEnabled;
            }

            if (isListForms)
            {
                gridLV.Visibility = System.Windows.Visibility.Visible;
                grid2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                gridLV.Visibility = System.Windows.Visibility.Collapsed;
                grid2.Visibility = System.Windows.Visibility.Visible;
            }
        }

        void runEx(Exception ex)
        {
            engineLib.runEx(ex);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            setListBox();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            refreshList();
        }

        /// <summary>
        /// Does nothing while loadingDirs is set or no category is chosen. Index 0 of cbPerCats
        /// stands for all categories, so the PerCats of items 1 to n are collected; otherwise only
        /// the selected one is used. PeriodItem.recalcWeeks runs for the selected year before
        /// PeriodItem.Map is read, and each item is told the current direction.
        /// </summary>
        private void reloadPeriods()
        {
            if (loadingDirs) return;
            if (cbPerCats.SelectedItem == null)
                return;
            List<PerCat> pc = new List<PerCat>();
            if (cbPerCats.SelectedIndex == 0)
            {
                for (int i = 1; i < cbPerCats.Items.Count; i++)
                {
                    var pc1 = getPerCatFromItem(cbPerCats.Items[i]);
                    pc.Add(pc1);
                }
            }
            else
            {
                var pc1 = getPerCatFromItem(cbPerCats.SelectedItem);
                pc.Add(pc1);
            }
            cbPeriods.Items.Clear();

            var dir = getSelectedDir();
            int year = getSelectedYearInt();
            PeriodItem.recalcWeeks(year);
            foreach (var pp in pc)
            {
                List<PeriodItem> li = PeriodItem.Map[pp];

                for (int i = 0; i < li.Count; i++)
                {
                    li[i].setCurrDir(dir);
                    cbPeriods.Items.Add(li[i]);
                }
            }
            int newSel = 0;
            // Only in all-categories mode is the previous period looked up again; otherwise, or
            // when it is not found, the first period is selected.
            if (cbPerCats.SelectedIndex == 0 && periodLast != null)
            {
                //найдем в cbPeriods.Items элемент, который совпадает с periodLast
                newSel = findIndexInPeriodsList(periodLast);
            }
            if (cbPeriods.Items.Count > 0)
                cbPeriods.SelectedIndex = newSel;
        }

        /// <summary>
        /// Compares with compareWith rather than by reference and returns 0 when nothing matches,
        /// so a lost selection falls back to the first item.
        /// </summary>
        int findIndexInPeriodsList(PeriodItem item)
        {
            for (int i = 0; i < cbPeriods.Items.Count; i++)
            {
                var pi = cbPeriods.Items[i] as PeriodItem;
                if (pi.compareWith(item))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// The item must be a ComboBoxItem whose Tag is a PerCat; anything else makes the cast
        /// throw.
        /// </summary>
        PerCat getPerCatFromItem(object o)
        {
            ComboBoxItem a = o as System.Windows.Controls.ComboBoxItem;
            PerCat pcat = (PerCat)a.Tag;
            return pcat;
        }
        
        /// <summary>
        /// Skipped while isLoadingProg is set. It refreshes the licence quietly and rebuilds the
        /// list from the current direction; errors go to runEx.
        /// </summary>
        void refreshList()
        {
            if (isLoadingProg) return;
            try
            {
                Licenzer.updateSilent();

                var proceads = getListFromCurrentDirection();
                runList(proceads);
            }
            catch (Exception ex)
            {
                runEx(ex);
            }
        }

        /// <summary>
        /// The selected cbDir1 item's Tag holds the DIR_KEEPER; an empty selection throws
        /// NullReferenceException.
        /// </summary>
        DIR_KEEPER getCurrentDirKeeper()
		{
			DIR_KEEPER dir = (DIR_KEEPER)(cbDir1.SelectedItem as ComboBoxItem).Tag;
			return dir;
		}

        List<ProcInfo> getListFromCurrentDirection()
        {
            DIR_KEEPER dir_keeper = getCurrentDirKeeper();
            var proceads = dir_keeper.ProcInfoList;
            return proceads;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Changes from the editor are written to the database only when the dialog returns true.
        /// </summary>
        private void references_Click(object sender, RoutedEventArgs e)
        {
            WinRefEditor win1 = new WinRefEditor(sql);
            if (win1.ShowDialog()==true)
            {
				win1.updateToDb();
            }
        }

        /// <summary>
        /// Adds a fixed test organisation under DirFns straight to the database, without refreshing
        /// the list or changing the current abonent.
        /// </summary>
        private void addTestAbonent_Click(object sender, RoutedEventArgs e)
        {
            var abn2 = new WpfFormsLib.classes.Abonent(new DirFns());
            abn2.NaimOrg = "Тестовый юрик";
            abn2.Inn = "7725000900";
            abn2.addToDb(sql);
        }

        #region абоненты
        /// <summary>
        /// Returns the shared engineLib.abnCurr; silent only suppresses the warning, and null is
        /// returned either way when nothing is current.
        /// </summary>
        Abonent getSelectedAbn(bool silent = false)
        {
            if (engineLib.abnCurr == null)
            {
                if (!silent)
                    engineLib.tell("Не выбран абонент!");
                return null;
            }
            return engineLib.abnCurr;
        }

        /// <summary>
        /// Opens WinOrganiz for a new abonent of type 0. On OK the abonent is stored, made current
        /// and the list refreshed. On cancel toolBar1 is disabled and null is returned.
        /// </summary>
        Abonent addAbn(Window owner1)
        {
            WinOrganiz wo = new WinOrganiz(sql);
            wo.Owner = owner1;
            wo.setTypeOfAbonent(0);
            wo.setVisualActions();
            wo.showFiasButoonOnOktmo();

            bool? a = wo.ShowDialog();
            if (a.GetValueOrDefault())
            {
                Abonent abn = wo.getAbonent();
                addAbonentToDB(abn);
                refreshList();
                return abn;
            }
            toolBar1.IsEnabled = false;
            return null;
        }

        /// <summary>
        /// The id returned by addToDb is written back before the abonent is shown as current, so
        /// later code sees its database id.
        /// </summary>
        void addAbonentToDB(Abonent a)
        {
            int abnId = a.addToDb(sql);
            a.Id = abnId;
            showCurrAbonent(a);
            engineLib.log("новый добавленный абонент: " + a.ToString(), false);
        }

        /// <summary>
        /// WinAbnSelect gets the combo factory, the add callback and activateAbonent, and the
        /// current abonent is preselected. checkIsManager runs only when the dialog returns true,
        /// but abonents are reloaded however it closes.
        /// </summary>
        private void manageAbonents_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var winAbnSelect = new WinAbnSelect(getComboWithKUabonents, (o) => { return addAbn(o); }, sql, true, activateAbonent);
                winAbnSelect.Owner = this;
                Abonent a = getSelectedAbn(true);
                if (a != null)
                {
                    winAbnSelect.selectAbonent(a);
                }
                if (winAbnSelect.ShowDialog() == true)
                {
                    checkIsManager();
                }
                loadAbonents();
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
            }
        }

        /// <summary>
        /// vkladka picks the tab to open, with -1 coming from the menu; the view is refreshed only
        /// when the editor returns an abonent.
        /// </summary>
        void editAbonent(int vkladka)
        {
            var a = getSelectedAbn(false);
            if (a == null)
                return;
            Abonent a1 = WinOrganiz.editAbn(a, sql, this, vkladka);

            if (a1 != null)
            {
                showCurrAbonent(a1);
                refreshList();
            }
        }

        private void editAbonent_Click(object sender, RoutedEventArgs e)
        {
            editAbonent(-1);
        }
        #endregion
    }
}
