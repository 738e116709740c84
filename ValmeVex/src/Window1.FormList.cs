/*
 * Code-behind for the main window that restores the last chosen abonent and direction, loads forms
 * with their history and correction rows, lists them and drives the toolbar and menus. Directions
 * are loaded into combo boxes as DIR_KEEPER tags holding a DirGeneric instance and its ProcInfo
 * list. runList calls loadFormsFromDB, which rebuilds the shared listFormInfo from the form,
 * history and lastcorr tables before the list view is filled and the direction's licence is shown.
 * Selecting a form sets button states through setToolBarsDependOfCurFormInfo, and runForm asks a
 * callback for a correction number before calling start. saveSettings writes the current
 * selections and connection strings back through engineLib.settHelper and settLocal.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using CommonLib;
using CommonLib.SQL;
using CommonLib.util;
using CommonWpfLib.utils;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.forms;
using WpfFormsLib.uc;
using Res = ValmeVex.Properties.Resources;

namespace ValmeVex {
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window {

        /// <summary>
        /// Returns a value from the first row in list1 whose ABN_TYPE equals type; when type is
        /// TYPE_NP, rows typed "ПредстЛицо" also match. Rows are checked in list order, and an
        /// empty string is returned when none match.
        /// </summary>
        string getRef(string fieldName, string xpath, List<Dictionary<string, object>> list1, string type) {
            var listCon = new List<string>();
            listCon.Add(type);
            if(type == TYPE_NP)
                listCon.Add("ПредстЛицо");
            // The `as string` cast yields null for a non-string ABN_TYPE, so such rows never
            // match.
            var listNPs = list1.Where(a => listCon.Contains(a["ABN_TYPE"] as string)).ToList();
            if(listNPs.Count == 0)
                return "";
            else
                return getFromMap(fieldName, xpath, listNPs[0]);
        }

        /// <summary>
        /// fieldName wins over xpath when both are given, and with neither set the method throws. A
        /// missing fieldName key throws KeyNotFoundException, and a null value in that column
        /// throws on ToString.
        /// </summary>
        private string getFromMap(string fieldName, string xpath, Dictionary<string, object> map) {
            if(!string.IsNullOrWhiteSpace(fieldName))
            {
                return map[fieldName].ToString();
            }
            else if(!string.IsNullOrWhiteSpace(xpath))
            {
                // ABN_EXT_INFO holds the row's extra data as XML text; a null or blank value gives
                // an empty result before any parsing.
                var ext = map["ABN_EXT_INFO"] as string;
                if(string.IsNullOrWhiteSpace(ext))
                    return "";
                var doc1 = new XmlDocument();
                // Malformed XML here throws XmlException, which the method does not catch.
                doc1.LoadXml(ext);

                var strDocType = getExt(doc1);

                // The path is evaluated from the root element, so "ExtInfo/LastName1" selects the
                // LastName1 child of an ExtInfo child of the root. Only the first match is used.
                var n1 = doc1.DocumentElement.SelectSingleNode(xpath);
                if(n1 == null)
                    return "";
                else
                    return n1.InnerText;
            }
            else
                throw new Exception("должно быть указано поле или xpath!");
        }


        /// <summary>
        /// Builds a six-slot array from the first matching TYPE_NP row: last, first and middle
        /// name, the fixed role text "Руководитель", and ИННФЛ. Slot 5 stays null, and any value
        /// not found is an empty string.
        /// </summary>
        private string[] getGendir(List<Dictionary<string, object>> list1) {
            var arr = new string[6];
            var lastName = getRef("", "ExtInfo/LastName1", list1, TYPE_NP);
            var firstName = getRef("", "ExtInfo/FirstName1", list1, TYPE_NP);
            var midName = getRef("", "ExtInfo/MiddleName1", list1, TYPE_NP);
            var innfl = getRef("", "ExtInfo/ИННФЛ", list1, TYPE_NP);
            arr[0] = lastName;
            arr[1] = firstName;
            arr[2] = midName;
            arr[3] = "Руководитель";
            arr[4] = innfl;

            return arr;
        }


        /// <summary>
        /// Same layout as getGendir, read from the *Buh nodes with the role text "Главный
        /// бухгалтер". The array has five slots, and slot 4 stays null because no ИННФЛ is read.
        /// </summary>
        private string[] getBuhgal(List<Dictionary<string, object>> list1) {
            var arr = new string[5];
            var lastName = getRef("", "ExtInfo/LastNameBuh", list1, TYPE_NP);
            var firstName = getRef("", "ExtInfo/FirstNameBuh", list1, TYPE_NP);
            var midName = getRef("", "ExtInfo/MiddleNameBuh", list1, TYPE_NP);
            arr[0] = lastName;
            arr[1] = firstName;
            arr[2] = midName;
            arr[3] = "Главный бухгалтер";

            return arr;
        }

        /// <summary>
        /// Serialises the whole document into memory and decodes the bytes as UTF-8 text.
        /// </summary>
        string getExt(XmlDocument doc) {
            MemoryStream stream = new MemoryStream();
            doc.Save(stream);
            Encoding enc = Encoding.UTF8;
            string s = enc.GetString(stream.ToArray());
            return s;
        }

        /// <summary>
        /// Selects the cbDir1 entry whose text equals getTextForCombo() of the first direction with
        /// the given AbnTypeKO. It throws when no direction has that type, and leaves the selection
        /// unchanged when no combo text matches.
        /// </summary>
        private void setDirInComboByAbnType(string s) {
            var cb = cbDir1;

            var list2 = engineLib.listDirs.Where(a => a.AbnTypeKO == s).ToList();
            if(list2.Count==0)
                throw new Exception("Не найдено направления типа " + s);

            for(int t = 0; t < cb.Items.Count; t++)
            {
                // Every item is assumed to be a ComboBoxItem with string content; any other item
                // makes item1 null and throws here.
                var item1 = cb.Items[t] as ComboBoxItem;
                var s1 = item1.Content as string;

                if(list2[0].getTextForCombo() == s1)
                {
                    cb.SelectedIndex = t;
                    return;
                }
            }
        }

        /// <summary>
        /// Restores the saved direction index on cbDir, falling back to 0 when the saved index is
        /// negative. An empty combo is left untouched.
        /// </summary>
        private void selectLastDir() {
            if(cbDir.Items.Count > 0)
            {
                var index = 0;
                if(engineLib.settHelper.LastDirIndex >= 0)
                    index = engineLib.settHelper.LastDirIndex;
                cbDir.SelectedIndex = index;
            }
        }


        private void offer() {
            addAbn(this);
        }

        /// <summary>
        /// With no abonents the user is offered to add one; otherwise the last used abonent is
        /// looked up and shown.
        /// </summary>
        private void loadAbonents() {
            var combo1 = getComboWithAbonents(false);
            if(combo1.Items.Count == 0) 
            {
                offer();
            }
            else 
            {
                findAbnById(combo1);
            }
        }

        private void loadSpans() {
            
        }

        /// <summary>
        /// bigSize makes repeated calls no-ops until setInitSize clears it again.
        /// </summary>
        private void setWinSize() {
            if(bigSize)
                return;

            CommonHelper.SetAlmostFullscreenWindowSize(this, 0.8);

            // Overrides the height set by the helper call with 90% of the work area height, then
            // re-centres.
            Height = (SystemParameters.WorkArea.Height) * 0.9;
            setToCenter();
            bigSize = true;
        }

        /// <summary>
        /// Shrinks the window back to a 1024x150 strip and clears grid2. bigSize is reset so the
        /// next setWinSize call enlarges the window again.
        /// </summary>
        private void setInitSize() {
            bigSize = false;
            Width = 1024;
            Height = 150;
            showToolBars(false);
            grid2.Children.Clear();
            setToCenter();
        }
        /// <summary>
        /// Centres horizontally on the primary screen and vertically in the work area. For example,
        /// a width of 1920 and Width 1024 give Left 448; a work-area height of 1040 and Height 150
        /// give Top 445.
        /// </summary>
        private void setToCenter() {
            double w1 = SystemParameters.PrimaryScreenWidth - Width;
            double h1a = SystemParameters.WorkArea.Height - Height;
            Left = w1 / 2;
            Top = h1a / 2;
        }

        /// <summary>
        /// Call this once: each call adds another SubmenuOpened handler to every top-level menu
        /// item.
        /// </summary>
        private void setPicsForMainForm() {
            setPic(btnNew, "01_new.png", mnuNew);
            setPic(btnEdit, "edit.png", mnuEdit);
            setPic(btnClone, "clone.png", mnuClone);
            setPic(btnClearHistory, "cancel.png", mnuDel);
            setPic(btnLoad, "fileimport.png", mnuLoad);
            setPic(btnJournal, "contents.png", null);
            setPic(btnExit, "exit.png", mnuExit);
            setImg(imgAbonents, "identity.png");
            setPic(btnSettings, "configure.png", mnuSettings);

            setPicFromFile(null, "images\\16x16\\help.png", mnuHelpOnline);
            setPicFromFile(null, "images\\16x16\\info.png", mnuAbout);

            setPic(null, "identity.png", btnEditAbonent);
            setPic(null, "edit_group.png", btnAddAbonent);

            // The foreach casts each top-level item to MenuItem, so a separator or any other
            // element there throws InvalidCastException.
            foreach(MenuItem mi in menuMain.Items)
            {
                mi.SubmenuOpened += new RoutedEventHandler(mi_SubmenuOpened);
            }

        }

        private void initImgMenu(Image img) {
            img.Width = 16;
            img.Height = 16;
        }

        /// <summary>
        /// Swaps submenu icons each time a submenu opens, so the icon matches the item's enabled
        /// state at that moment. The Tag pair set in setPicGG holds the normal image first and the
        /// faded image second; items without that Tag only get the margin.
        /// </summary>
        private void mi_SubmenuOpened(object sender, RoutedEventArgs e) {
            var mi1 = sender as MenuItem;
            var offset = 2;
            foreach(var item1 in mi1.Items)
            {
                var mi2 = item1 as MenuItem;
                if(mi2 != null)
                {
                    mi2.Margin = new Thickness(0, offset, 0, offset);
                    if(mi2.Tag is object[])
                    {
                        var arr = mi2.Tag as object[];
                        if(mi2.IsEnabled)
                            mi2.Icon = arr[0];
                        else
                            mi2.Icon = arr[1];
                    }
                }
            }
        }

        private void setImg(Image img, string s) {
            var bmp = CommonWpfLib.utils.CommonHelper.getBitmapImage(PanelNabivalka.getImgPath(s), typeof(FormProcGeneric));
            img.Source = bmp;
        }

        /// <summary>
        /// Differs from setPic only in calling setPic1 without the typeof(FormProcGeneric)
        /// argument.
        /// </summary>
        private void setPicFromFile(Button b, string s, MenuItem mnu = null) {
            var gg = PanelNabivalka.setPic1(b, s);
            setPicGG(b, gg, mnu);
        }
        private void setPic(Button b, string s, MenuItem mnu = null) {
            var t = typeof(FormProcGeneric);
            var gg = PanelNabivalka.setPic1(b, s, t);
            setPicGG(b, gg, mnu);
        }

        /// <summary>
        /// A button only gets a right margin of 10. A menu item gets its normal/faded image pair
        /// stored in Tag for mi_SubmenuOpened, with the faded copy at 0.3 opacity and both images
        /// sized 16x16.
        /// </summary>
        private void setPicGG(Button b, CommonWpfLib.components.GridGray gg, MenuItem mnu = null) {
            if(b != null)
                b.Margin = new System.Windows.Thickness(0, 0, 10, 0);
            if(mnu != null)
            {
                var bi1 = gg.getFirst();
                var bi2 = gg.getSecond();
                var img1 = new Image();
                img1.Source = bi1;
                var img2 = new Image();
                img2.Source = bi2;
                img2.Opacity = 0.3;
                var arr1 = new object[] { img1, img2 };
                mnu.Tag = arr1;
                initImgMenu(img1);
                initImgMenu(img2);
            }
        }

        /// <summary>
        /// Keeps the period table in line with the Periods enum, writing each member's int value
        /// and name. Only the counts are compared: with equal counts the table is left as it is,
        /// and with different counts every row is deleted and one row per member is inserted.
        /// </summary>
        void updatePeriodsInDB() {
            var list1 = sql.ExecuteQuery("select per_id from [period]");
            var map1 = new Dictionary<int, string>();
            foreach(Periods val in Enum.GetValues(typeof(Periods)))
                map1.Add((int)val, val.ToString());
            if(list1.Count != map1.Count)
            {
                engineLib.log("добавляем периоды в базу...");
                sql.ExecuteNonQuery("delete from [period]");
                var kol = 0;
                foreach(var kvp in map1)
                {
                    // ExecuteNonQuery returns affected rows, so kol ends up as the number of
                    // inserted rows when each insert adds one.
                    kol += sql.ExecuteNonQuery("insert into [period] (per_id, per_name) values (@par1, @par2)", kvp.Key, kvp.Value);
                }
                engineLib.log("добавлено периодов: " + kol.ToString());
            }
        }

        /// <summary>
        /// Shows the first abonent whose Id equals the saved LastAbnId, then checks the licence for
        /// the selected direction. If nothing matches, nothing is shown.
        /// </summary>
        private void findAbnById(ComboBox cb) {
            foreach(Abonent item in cb.Items)
            {
                // The static object.Equals compares the two values boxed; Id and LastAbnId must
                // box to the same type to compare equal.
                if(Equals(item.Id, engineLib.settHelper.LastAbnId))
                {
                    showCurrAbonent(item);
                    licenseCheckAndTellIfDirsLoaded();
                    break;
                }
            }
        }

        /// <summary>
        /// Without a selected direction there is no licence check.
        /// </summary>
        private void licenseCheckAndTellIfDirsLoaded() {
            if(cbDir1.SelectedItem != null)
            {
                var keeper = getCurrentDirKeeper();
                var dir1 = keeper.Dir;

                Licenzer.checkAndTell(dir1);
            }
        }


        /// <summary>
        /// Blank text means the current year. When no item matches, the last index is returned; for
        /// example, items "2022","2023" and text "2030" give 1, and an empty combo gives -1.
        /// </summary>
        private int getYearIndexByText(string s) {
            if(string.IsNullOrWhiteSpace(s))
            {
                s = DateTime.Now.Year.ToString();
            }
            for(int t = 0; t < cbYear1.Items.Count; t++)
            {
                if(cbYear1.Items[t] as string == s)
                {
                    return t;
                }
            }
            return cbYear1.Items.Count - 1;
        }


        /// <summary>
        /// A missing node throws NullReferenceException, and non-numeric text throws
        /// FormatException.
        /// </summary>
        private int getIntFromNode(XmlDocument d, string tag) {
            var node1 = d.DocumentElement.SelectSingleNode(tag);
            return int.Parse(node1.InnerText);
        }

        /// <summary>
        /// Any failure while collecting or saving settings is logged and swallowed, so closing the
        /// window is never blocked by it.
        /// </summary>
        private void saveSettings() {
            try {
                // -1 marks "no current abonent", and in that case the saved LastAbnId is left as
                // it was. Id.Value throws when Id is null, which ends in the catch below.
                int idAbn = -1;
                if(engineLib.abnCurr != null)
                {
                    idAbn = engineLib.abnCurr.Id.Value;
                }

                engineLib.settHelper.IsNewPanel = cbNewNabivalka.IsChecked.GetValueOrDefault();

                if(idAbn != -1)
                    engineLib.settHelper.LastAbnId = idAbn;

                // An empty combo leaves the saved direction index unchanged. With items but no
                // selection, -1 is stored.
                if(cbDir1.Items.Count > 0)
                    engineLib.settHelper.LastDirIndex = cbDir1.SelectedIndex;

                engineLib.settHelper.PerIndex = cbPeriods1.SelectedIndex;

                engineLib.settHelper.year = cbYear1.SelectedValue as string;

                set1.PerCatIndex = периодичность.SelectedIndex;
                engineLib.settHelper.PerCatName = "";

                var currDir1 = getSelectedDir();

                // The callback is assigned before save() is called. It writes the active
                // connection string first, then each entry of connectionsMore, each in its own
                // ConnStr element.
                engineLib.settHelper.SaveAfter = w => {
                    w.WriteStartElement("ConnStr");
                    w.WriteString(engineLib.ConnStr);
                    w.WriteEndElement();


                    foreach(var s1 in connectionsMore)
                    {
                        w.WriteStartElement("ConnStr");
                        w.WriteString(s1);
                        w.WriteEndElement();
                    }
                };

                engineLib.settHelper.save();
                settLocal.save();
            }
            catch(Exception ex) {
                engineLib.log("не удалось сохранить настройки: " + ex.ToString());
            }
        }


        /// <summary>
        /// Index 0 is the "all" entry and maps to PER_CAT_VSE; any other index is converted through
        /// getPerCatFromItem. With no selection the index is -1, and Items[-1] throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string getPerCatText(int i) {
            if(i == 0)
                return PER_CAT_VSE;
            else {
                var perCatObj2 = getPerCatFromItem(cbPerCats.Items[i]);
                return engineLib.verbosePerCat(perCatObj2);
            }
        }

        private string getSelectedPerCatText() {
            return getPerCatText(cbPerCats.SelectedIndex);
        }

        private void writeInner(XmlTextWriter w, string tag, string text) {
            w.WriteStartElement(tag);
            w.WriteString(text);
            w.WriteEndElement();
        }

        /// <summary>
        /// Applies act to each string of arr in array order.
        /// </summary>
        void fore(Action<string> act, string[] arr) {
            foreach(var s1 in arr)
                act(s1);
        }
        
        

        /// <summary>
        /// Fills the combo with one item per DirGeneric type in map, ordered by ascending ZIndex.
        /// Each item carries a DIR_KEEPER with a fresh instance and that type's ProcInfo list.
        /// Every key must have a public parameterless constructor and derive from DirGeneric, or
        /// the cast throws.
        /// </summary>
        private void loadDirsToComboBox(ComboBox combo1, Dictionary<Type, List<ProcInfo>> map, Func<DirGeneric, string> getText) {
            combo1.Items.Clear();

            var list1 = new List<Type>();
            foreach(var kvp in map)
            {
                list1.Add(kvp.Key);
            }


            // The comparer builds two throwaway instances per comparison just to read ZIndex; the
            // instances kept in the items are created separately below.
            list1.Sort((t1, t2) => {
                var d1 = (DirGeneric)Activator.CreateInstance(t1);
                var d2 = (DirGeneric)Activator.CreateInstance(t2);
                return d1.ZIndex.CompareTo(d2.ZIndex);
            });

            foreach(var type1 in list1)
            {
                var item2 = new ComboBoxItem();
                var d1 = (DirGeneric)Activator.CreateInstance(type1);
                item2.Content = getText(d1);
                item2.Tag = new DIR_KEEPER() {
                    Dir = d1,
                    ProcInfoList = map[type1],
                };
                combo1.Items.Add(item2);
            }

            // Reached only when every item was added; an exception in the loop leaves loadingDirs
            // unchanged.
            loadingDirs = false;
        }


        private void showFormListTitle(string s1) {
            var title = "Список форм направления " + s1;
        }

        /// <summary>
        /// An empty ProcInfo list or zero forms from the database stops here, before the list view
        /// is touched. In the second case the toolbar stays disabled.
        /// </summary>
        private void runList(List<ProcInfo> list) {
            if(list.Count == 0)
            {
                engineLib.tell("Нет форм по этому направлению!");
                return;
            }

            // Buttons stay off until a form is selected and setToolBarsDependOfCurFormInfo enables
            // them.
            toolBarMainEnability(false);
            var kol = loadFormsFromDB();
            if(kol == 0)
                return;

            var list2 = listFormInfo;
            showFormListTitle(list[0].Dir.Title);

            grid2.Children.Clear();



            showPAnels(true);

            var list3 = getListFromCurrentDirection();
            var list4 = list3.Where(a => a.FormInfo == null).ToList();

            // Only forms passing isGoodFormByFilter are shown; lastCol is passed by reference, so
            // the helper can update it.
            loadFormsToListView(listView1, list3, ref lastCol, a => isGoodFormByFilter(a));

            showFormsCount();
            findLastForm();

            panelSearch1.run();

            var keeper = getCurrentDirKeeper();

            // The status-bar warning is shown when the selected direction has no licence and
            // hidden again when it has one.
            var licenOn = Licenzer.isHasLicenceForDir(keeper.Dir);
            if(!licenOn)
            {
                tbLicenseInStatusBar.Visibility = Visibility.Visible;
                tbLicenseInStatusBar.Text = "Отсутствует активная лицензия для данного направления (" + keeper.Dir.Title + ")!";
            }
            else
            {
                tbLicenseInStatusBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the processors that pass filter. The column the list was sorted by is kept in
        /// lastCol and sorted again after the reload.
        /// </summary>
        private void loadFormsToListView(ListView lv, List<ProcInfo> list, ref int lastCol, Func<ProcInfo, bool> filter) {
            var cols = (lv.View as GridView).Columns;
            if(lv.Items.SortDescriptions.Count > 0)
            {
                var sorted = lv.Items.SortDescriptions[0].PropertyName;
                lastCol = cols.ToList().FindIndex(c => (c.DisplayMemberBinding as System.Windows.Data.Binding)?.Path.Path == sorted);
            }
            lv.ItemsSource = list.Where(filter).ToList();
            if(lastCol >= 0 && lastCol < cols.Count)
            {
                var path = (cols[lastCol].DisplayMemberBinding as System.Windows.Data.Binding).Path.Path;
                lv.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(path, System.ComponentModel.ListSortDirection.Ascending));
            }
        }

        private void showFormsCount() {
            tbFormsCount.Text = "Форм: " + listView1.Items.Count;
        }

        /// <summary>
        /// Selects and shows the form that was opened last (lastFormIdeny), if it is in the list.
        /// </summary>
        private void findLastForm() {
            foreach(ProcInfo p in listView1.Items)
            {
                if(p.getIdentifier() == lastFormIdeny)
                {
                    listView1.SelectedItem = p;
                    listView1.ScrollIntoView(p);
                    return;
                }
            }
        }

        private Style getStyle1() {
            // FindResource throws when no "dirStyle1" resource is in scope.
            var sty1 = (Style)FindResource("dirStyle1");
            return sty1;
        }

        /// <summary>
        /// Vertical gradient: darker green at the top and bottom edges, lightest green in the
        /// middle.
        /// </summary>
        private Brush gs_getSelectedBrushDel() {
            var color1 = Color.FromArgb(255, 128, 200, 128);
            var color2 = Color.FromArgb(255, 225, 255, 225);

            var gs2 = new LinearGradientBrush();
            gs2.EndPoint = new System.Windows.Point(0, 1);
            gs2.StartPoint = new System.Windows.Point(0, 0);
            gs2.GradientStops.Add(new GradientStop() { Color = color1, Offset = 0 });
            gs2.GradientStops.Add(new GradientStop() { Color = color2, Offset = 0.5 });
            gs2.GradientStops.Add(new GradientStop() { Color = color1, Offset = 1 });

            return gs2;
        }
        /// <summary>
        /// Builds DirWithFormsFullPath\&lt;direction subfolder&gt;\&lt;form file name&gt;.
        /// </summary>
        private string getFullFilename(ProcInfo Proc) {
            var subfolder = Proc.Dir.getSubFolderOfForms();
            var filename1 = Path.Combine(DirWithFormsFullPath, subfolder, Proc.getFormFilename());
            return filename1;
        }
        private void setFullPath(FormInfo fi) {
            fi.FilePath = getFullFilename(fi.ProcInfo);
        }

        



        private void showToolBars(bool en) {
            var visib1 = en ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// Nothing changes when no form or no abonent is selected.
        /// </summary>
        private void setToolBarsDependOfCurFormInfo(FormInfo fi) {
            var curabn = getSelectedAbn(true);

            if(fi != null && curabn != null)
            {
                toolBarMainEnability(true);

                PanelNabivalka.setButtEnab(btnEdit, fi.IsHasCorr);
                PanelNabivalka.setButtEnab(btnJournal, fi.IsHasCorr);

                var list1 = fi.Proc.getAvailablePeriods();
                var isMany = list1.Count > 1;
                // For example, one available period whose Cat is Единовременный counts as "once",
                // and two or more periods count as "many".
                var isOnce = list1.Count == 1 && list1[0].Cat == PerCat.Единовременный;
                var isManyOrOnce = isMany || isOnce;

                // btnClone is set again below, where IsCloneEnabled is added to this condition.
                PanelNabivalka.setButtEnab(btnClone, fi.IsHasCorr && isManyOrOnce);

                var canDel = fi.IsHasCorr;

                PanelNabivalka.setButtEnab(btnClearHistory, canDel);

                // btnNew is only updated when the form has corrections; otherwise it keeps its
                // previous state.
                if(canDel)
                {
                    PanelNabivalka.setButtEnab(btnNew, fi.Proc.Dir.canBeCorrected && fi.Proc.IsCorrEnabled);
                }

                PanelNabivalka.setButtEnab(btnClone, fi.IsHasCorr && isManyOrOnce && fi.Proc.IsCloneEnabled);
                PanelNabivalka.setButtEnab(btnLoad, fi.Proc.IsImportEnabled);
                
            }
        }



        /// <summary>
        /// Returns a new array with el appended; sarr itself is not changed. For example, ["a","b"]
        /// with "c" gives ["a","b","c"].
        /// </summary>
        private string[] addElement(string[] sarr, string el) {
            var li1 = new List<string>(sarr);
            li1.Add(el);
            return li1.ToArray();
        }

        private void lvi_MouseDoubleClick(object s, MouseButtonEventArgs e) {

        }

        string getSelectedYear() {
            // Throws NullReferenceException when no year is selected.
            return cbYear1.SelectedItem.ToString();
        }

        

        

        /// <summary>
        /// Prepares fi for the selected abonent, year and period, asks getCorr for the correction
        /// number, then calls start. Exceptions go to runEx, and the cursor is reset to Arrow on
        /// every exit path, early returns included.
        /// </summary>
        private void runForm(FormInfo fi, FormProcGeneric proc, string logmode, string logandwork, Func<FormInfo, CorrInfo> getCorr) {
            try {
                if(fi.ProcInfo is ProcInfoRosstat)
                {
                    var p1 = fi.ProcInfo as ProcInfoRosstat;
                }

                toolBarMainEnability(false);

                var curabn = getSelectedAbn(false);
                if(curabn == null)
                    return;
                if(!proc.IsGoodAbonentType(curabn)) {
                    engineLib.tell("Данная форма не подходит для этого типа абонента");
                    return;
                }

                // DocXml is cleared so the form does not reuse a document from an earlier run.
                var isUL = curabn.isUl();
                fi.DocXml = null;
                fi.Year = getSelectedYear();
                fi.PeriodOnForm = getSelectedPeriodInfo();

                var corrInfo = getCorr(fi);

                // After a cancel, the buttons are recalculated for the current form. After
                // CORR_DONTRUN they are left disabled.
                if(corrInfo.Number == CORR_CANCEL)
                {
                    //открытие формы отменили
                    //выключаем кнопки, которые относятся к существующей форме и заново включаем в зависимости от кол-ва форм
                    setToolBarsDependOfCurFormInfo(fi);
                    return;
                }
                else if(corrInfo.Number == CORR_DONTRUN)
                    return;

                fi.Corr = corrInfo.Number;

                this.Cursor = Cursors.Wait;

                // The correction is stored as the last one only when it already appears in the
                // form's list of corrections.
                var corrList = fi.getCorrsList();
                if(corrList != null)
                    if(corrList.Contains(fi.Corr))
                        fi.SaveCorrLast();

                start(proc, logmode, logandwork, corrInfo, false);
            }
            catch(Exception ex) {
                runEx(ex);
            }
            finally {
                this.Cursor = Cursors.Arrow;
            }
        }

       

        void saveKorrlast(int c) {
        }

        /// <summary>
        /// Adds one item per Periods member, tagged with the enum value and labelled with element
        /// [1] of verbosePeriod, then selects the first.
        /// </summary>
        private void loadPeriods() {
            engineLib.loadYears(cbYear);

            foreach (Periods val in Enum.GetValues(typeof(Periods)))
            {
                var item = new ComboBoxItem();
                item.Tag = val;
                item.Content = engineLib.verbosePeriod((int) val)[1];
                cbPeriods.Items.Add(item);
            }

            cbPeriods.SelectedIndex = 0;
        }

        private void setListBox() {
        }

        /// <summary>
        /// Only the first line of conn.txt is used. An empty file throws IndexOutOfRangeException.
        /// </summary>
        string getConnStr() {
            var pathConn = Path.Combine(engineLib.getFull_CU_pathOnly(), "conn.txt");
            if(!File.Exists(pathConn))
                throw new Exception("не найден файл подключения: " + pathConn);
            var list = File.ReadAllLines(pathConn);

            return list[0];
        }

        /// <summary>
        /// Rebuilds listFormInfo from every non-deleted form and returns the number of entries.
        /// History and lastcorr rows are limited to the selected abonent when there is one; without
        /// one, all non-deleted history and no lastcorr rows are used. A form can give several
        /// FormInfo entries when ref.xml holds several ProcInfos for it.
        /// </summary>
        int loadFormsFromDB() {
            engineLib.log("Начинаем загрузку форм...");
            var per_info = getSelectedPeriodInfo();
            var abonent_current = getSelectedAbn(true);
            engineLib.log("текущий абонент: " + (abonent_current == null ? "NULL" : abonent_current.ToString()));

            var dt1 = DateTime.Now;

            listFormInfo = new List<FormInfo>();

            var sql1 = $"select * from form where form_delete_date is null";
            log("получаем формы: " + sql1);
            var list1 = sql.ExecuteQuery(sql1);

            string abn_filter = " 1=1 ";
            // The id is an int, so this concatenation only ever yields digits.
            if(abonent_current != null)
                abn_filter = " fh_abn_id=" + abonent_current.Id.ToString();

            var sql2a = string.Format("select * from history where {0} and fh_date_delete is null "
                , abn_filter
            );

            var list2 = sql.ExecuteQuery(sql2a);

            //lastcorr
            var list3 = new List<Dictionary<string, object>>();
            if(abonent_current != null)
            {
                var sql3 = "select * from lastcorr where corr_abn_id=" + abonent_current.Id.ToString();
                list3 = sql.ExecuteQuery(sql3);
            }

            // Groups history rows by form id so each form gets only its own rows; forms without
            // history get null below.
            var map_forms2 = new Dictionary<int, List<Dictionary<string, object>>>();
            foreach(var map in list2)
            {
                // Row keys are upper-case column names. The unbox requires the column to arrive as
                // int, or it throws InvalidCastException.
                var id = (int)map["fh_form_id".ToUpper()];
                if(map_forms2.ContainsKey(id))
                {
                    map_forms2[id].Add(map);
                }
                else
                {
                    var list = new List<Dictionary<string, object>>();
                    list.Add(map);
                    map_forms2.Add(id, list);
                }
            }

            var errors1 = new List<string>();
            var indexErr = 0;
            foreach(var map1 in list1)
            {
                var id_name = map1["FORM_NAME"] as string;
                var existInRef = refHelper.isFormExist(id_name);
                // Forms present in the database but absent from ref.xml are skipped without an
                // entry.
                if(refHelper != null && !existInRef)
                {
                    //ошибка-форма есть в БД, но нет в xml
                    continue;
                }


                var local_id = (int)map1["FORM_ID"];
                List<Dictionary<string, object>> map3 = null;
                if(map_forms2.ContainsKey(local_id))
                    map3 = map_forms2[local_id];


                var listProcInfo = refHelper.getProcsById(id_name);
                if(listProcInfo.Count > 1)
                {
                    //если ошибка, так как в ref.xml не проставлен ТипИ, для НБК-2 новый движок. можно руками удалить ошиблочные записи но пусть НБК-2 обрабатывается - берется только одна запись
                    if(listProcInfo[0] is ProcInfoRosstat)
                    {
                        // Keeps only the first Rosstat entry; for example, three matches lose
                        // indexes 1 and 2.
                        listProcInfo.RemoveRange(1, listProcInfo.Count - 1);
                    }
                    else if(listProcInfo[0].ProcName == "proc2018_hierar_def")
                    {

                    }
                    else
                    {
                        // Any other duplicate logs every conflicting node and throws, aborting the
                        // whole load.
                        engineLib.log("В ref.xml больше одной записи с одинаковым идентификатором (" + listProcInfo.Count.ToString() + ")");
                        for(int i = 0; i < listProcInfo.Count; i++)
                        {
                            engineLib.log(i.ToString() + "; " + listProcInfo[i].Node.OuterXml);
                        }
                        throw new Exception("В ref.xml больше одной записи с одинаковым идентификатором (идентификатор может быть сочетанием нескольких полей): " + listProcInfo[0].getIdentifier());
                    }
                }

                foreach(var pro in listProcInfo)
                {

                    if(pro is ProcInfoRosstat)
                        indexErr++;

                    var list_periods = pro.getAvailablePeriods();

                    var abn_current_id = (abonent_current == null) ? (int?)null : abonent_current.Id;

                    // Each entry gets the form row, its history rows or null, the abonent's
                    // lastcorr rows, the abonent id or null, the selected period and whether the
                    // procedure has any periods.
                    var fi = new FormInfo(map1, sql, list3, map3, abn_current_id, per_info, list_periods.Count > 0);
                    pro.setFormInfo(fi);
                    fi.ProcInfo = pro;

                    listFormInfo.Add(fi);

                    
                }

            }


            // Runs after every FormInfo has been built and linked to its ProcInfo.
            refHelper.calcNewEngine();

            setOldToRS();

            engineLib.log("Закончили загрузку форм..., " + (DateTime.Now - dt1).ToString());
            return listFormInfo.Count;
        }

        

    }
}
