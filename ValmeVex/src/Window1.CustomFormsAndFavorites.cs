/*
 * Backs several main-window commands for user-defined statistics forms, saved favourites and
 * tools. Adding a custom form converts an XML template through the editor panel into the custom
 * reference file, unless either the custom reference or the standard ref.xml already holds it.
 * Deleting removes checked nodes from the in-memory custom reference, lowers its count, stamps the
 * form rows in the database, then saves and reloads. Favourites are item elements in an XML
 * document whose attributes hold combo-box indexes, year and search text; applying one writes them
 * into set1 before the combo boxes are restored. reloadAllAfterCustomRosstat snapshots the current
 * filter selection and hands reloadall a callback that writes it back into set1.
 */
using CommonLib;
using CommonWpfLib.forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.classes.editor;
using WpfFormsLib.classes.editor.win;
using static WpfFormsLib.classes.editor.EditorPanel;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.forms;
using Path = System.IO.Path;

namespace ValmeVex
{
    public partial class Window1 : Window
    {        

        /// <summary>
        /// Takes the directory, year, period-category and period selections before reloadall runs,
        /// so the lambda passed to it can put them back into set1.
        /// </summary>
        private void reloadAllAfterCustomRosstat()
		{
            string fnIndex = set1.pathFns;
            int LastDirIndex1 = 0;
            // With no directory items SelectedIndex would be -1, so 0 is kept instead.
            if (cbDir1.Items.Count > 0) LastDirIndex1 = cbDir1.SelectedIndex;
            string year1  = cbYear1.SelectedValue as string;
            int PerCatIndex1 = периодичность.SelectedIndex;
            int PerIndex1 = cbPeriods1.SelectedIndex;


            refHelper.Reset();
            reloadall(() =>
            {
                set1.LastDirIndex = LastDirIndex1;
                set1.year = year1;
                set1.PerCatIndex = PerCatIndex1;
                set1.PerIndex = PerIndex1;
            });            
        }

        /// <summary>
        /// Returns a CustomFormInfo in every case. If the template matches an entry in either
        /// reference, it carries the form's okud, code, version and title plus an "already exists"
        /// message. After a conversion it is the panel's cfi1. If anything throws, only ResultInfo
        /// is set. cuFolder must hold both the custom reference file and ref.xml.
        /// </summary>
        private EditorPanel.CustomFormInfo createRosstatCustomForm(EditorPanel panelEditor, string cuFolder, string templateToConvert, string regeon)
        {
            try
            {
                string refCustomFname = Path.Combine(cuFolder, engineLib.REF_CUSTOM_NAME);
                string refRosstatFname = Path.Combine(cuFolder, "ref.xml");

                //путь к пользоватеьскому справочнику

                if (!File.Exists(refCustomFname))
                {
                    // A missing custom reference is created as an empty ref root with count 0, so
                    // RefHelper has a file to open.
                    createStubRefCustom(refCustomFname);
                }


                // The custom reference is opened with true and the standard ref.xml with false;
                // only refHelp is passed to convertOne and saved afterwards.
                RefHelper refHelp = new RefHelper(refCustomFname, true);
                var r2 = new RefHelper(refRosstatFname, false);


                //получили xml-файп
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(templateToConvert);

                var rsh3 = panelEditor.getFilledRsHelper(doc1, regeon);

                var bigName1 = panelEditor.getRosstatBigName(templateToConvert, rsh3);

                // addPolz adds the custom version marker to the item being checked, and the same
                // callback is passed to convertOne below.
                var xmlItem1 = rsh3.getXmlItem(bigName1, null, addPolz, null, true);
                int exitinListCustom = refHelp.checkExist(xmlItem1);
                int exitinList = r2.checkExist(xmlItem1);


                // checkExist results above 0 count as found. When both lists match, the custom
                // list is named in the message; for example, 1 and 2 give the custom-list text.
                if (exitinList > 0 || exitinListCustom >0 )
                {
                    EditorPanel.CustomFormInfo cf = new EditorPanel.CustomFormInfo();
                    cf.okud = rsh3.okud;
                    cf.kod = rsh3.code;
                    cf.version = rsh3.date;
                    cf.title = rsh3.title.Trim();
                    string pp = "";
                    if (exitinListCustom > 0)
                    {
                        pp = "пользовательском списке";
                        
                    }
                    else
                        pp = "стандартном списке";

                    cf.ResultInfo = "Такая форма уже есть в " + pp;
                    return cf;
                }

                string fileNameResult;
                string результат = panelEditor.convertOne(
                        templateToConvert,
                        null,
                      refHelp ,
                        regeon,
                        out fileNameResult,//ссылка
                        addPolz
                          );

                // Saving after convertOne writes refHelp to disk; an exception skips the save and
                // goes to the catch.
                refHelp.save();

                // The result is the panel's cfi1 field rather than a new object, so it is read
                // only after convertOne has run.
                return panelEditor.cfi1;
            }
            catch (Exception exx)
            {
                var ee = exx.ToString();
                CustomFormInfo cf = new CustomFormInfo ();
                // The exception text is not passed on; the caller sees only the template's file
                // name in ResultInfo.
                cf.ResultInfo = "Ошибка разбора файла "+ Path.GetFileName( templateToConvert);
                return cf;
            }
          
        }

        /// <summary>
        /// Callback for getXmlItem and convertOne: appends version='Польз.' to the element text
        /// being built. bntDeleteRosstatCustomForm_Click selects custom forms by this same Version
        /// value.
        /// </summary>
        private void addPolz(StringBuilder sb)
        {
            //при конвертации 
            //версия Польз.
            //kod - похож на стандартный - NO_KV_PRIB_20

            string polz_const = "Польз.";
            sb.AppendFormat(" version='{0}' ", polz_const);
        }

        /// <summary>
        /// Writes a bare ref root with count='0', overwriting any file at the path; the caller only
        /// calls it when the file is absent.
        /// </summary>
        private void  createStubRefCustom(string fnREf)
        {
            //не стал делать на рефхелпере, хоть и проще было бы
            string empty = @"<?xml version=""1.0"" encoding=""utf-8""?>
<ref count=""0"" >
    
    
    
    
</ref>
";

            System.IO.File.WriteAllText(fnREf, empty, Encoding.UTF8);
        }

        private void testButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the address editor modally with a null argument and no owner set.
            var ww = new WinEditAddress(null);
            //если не задать владельца или задать, то результаты отрицательные и на рабочем и на создаваемом окнах
            ww.ShowDialog();
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {

        }

        private void listView1_Loaded(object sender, RoutedEventArgs e)
        {
            engineLib.log("главный listView загружен", false);
           
        }


        private void bntAddRosstatCustomForm_Click(object sender, RoutedEventArgs e)
        {
            createRosstatCustomFormWithAsk();
        }

        /// <summary>
        /// Asks for a Rosstat template, with WinForDialog beside the file dialog showing the
        /// template's name, and for the region, then adds the form through createRosstatCustomForm
        /// and reloads the lists when it was added.
        /// </summary>
        private void createRosstatCustomFormWithAsk()
        {
            var dlg = new WpfCustomFileDialog.OpenFileDialog<ValmeVex.forms.WinForDialog>();
            dlg.Filter = "XML|*.xml";
            if (dlg.ShowDialog(this) != true) return;

            string regeon = FormAskString.askString("Код региона", this, ss => !String.IsNullOrWhiteSpace(ss));
            if (String.IsNullOrWhiteSpace(regeon)) return;

            var panelEditor = new EditorPanel();
            var cfi = createRosstatCustomForm(panelEditor, engineLib.getFull_CU_pathOnly(), dlg.FileName, regeon.Trim());
            engineLib.tell(cfi.ResultInfo);
            if (cfi == panelEditor.cfi1)
                reloadAllAfterCustomRosstat();
        }

        /// <summary>
        /// Orders period categories as the PerCat values are declared, from the shortest period.
        /// </summary>
        private int perCatSorter(PerCat a, PerCat b)
        {
            return ((int)a).CompareTo((int)b);
        }

        /// <summary>
        /// Deletion needs the custom reference file on disk. It offers only entries whose ProcInfo
        /// is ProcInfoRosstat with Version equal to the custom marker. If either check fails, the
        /// user is told and the handler stops.
        /// </summary>
        private void bntDeleteRosstatCustomForm_Click(object sender, RoutedEventArgs e)
        {
            string cuFolder = engineLib.getFull_CU_pathOnly();
            string refCustomFname = Path.Combine(cuFolder, engineLib.REF_CUSTOM_NAME);

            //путь к пользоватеьскому справочнику

            if (!File.Exists(refCustomFname))
            {
                engineLib.tell("Не найден пользовательский справочник");
                return;
            }

            var rsCustomList = listFormInfo.Where(a => (a.ProcInfo is ProcInfoRosstat) && a.ProcInfo.Version ==  "Польз.").ToList();

            if (rsCustomList.Count == 0)
            {
                engineLib.tell("Нет форм для удаления");
                return;
            }

            var wint = new WinDeleteCustomRosstats(rsCustomList);
            engineLib.setIconAndBackground(wint);
            wint.Owner = this;

            var rdr = wint.ShowDialog();
            // GetValueOrDefault treats a null dialog result as cancel.
            if (rdr.GetValueOrDefault())
            {
                var list = wint.getList();
                // Checked items have their nodes removed from the custom-form node of the
                // in-memory refHelper, and their ids are collected for the database update.
                var nodeListCustom = refHelper.getNodeRSCustom();

                int deleteCounter = 0;
                var toDeleteStr = new List<string>();

                foreach (var ri in list)
                {
                    if (!ri.IsChecked) continue;

                    nodeListCustom.RemoveChild(ri.node);
                    toDeleteStr.Add(ri.id.ToString());
                    deleteCounter++;
                }


                if (deleteCounter > 0)
                {
                    //удалили из памяти в  справочнике
                    //установили дату удаления из базы в Базе
                    try
                    {
                        //изменим атрибут в узле
                        int lastCount = int.Parse(nodeListCustom.Attributes["count"].Value);

                        // The count attribute is lowered by the number removed; for example, count
                        // 5 with 2 checked becomes 3.
                        lastCount -= deleteCounter;

                        nodeListCustom.Attributes["count"].Value = lastCount.ToString();

                        //изменим базу
                        //пометка того, что удалили
                        var toDeleteString1 = string.Join(",", toDeleteStr);
                        // Rows are marked with a deletion date rather than removed, for the
                        // collected ids, for example form_id in (12,15).
                        var sqql =
                        string.Format("update form set form_delete_date=getdate() where form_id in ({0})", toDeleteString1);

                       int zz = sql.ExecuteNonQuery(sqql);

                        refHelper.saveCustom();
                    }
                    catch (Exception exx)
                    {
                        // A failure in the count or database step is reported and the reference
                        // is not saved; the list is reloaded below from the files.
                        engineLib.runEx(exx);
                    }


                    reloadAllAfterCustomRosstat();
                }

                // The count is reported even when it is zero, for example when nothing was
                // checked.
                engineLib.tell("Удалено форм: " + deleteCounter);

            }

        }




        private void migration_Click(object sender, RoutedEventArgs e)
        {
            // Opens migration modally with this window's sql object.
            var migr1 = new WinMigration(this.sql);

            engineLib.setIconAndBackground(migr1);
            migr1.Owner = this;
            migr1.ShowDialog();

        }

        private void MenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The migration item is hidden when the database is MSSQL and shown otherwise, checked
            // each time the submenu opens.
            if (this.sql.IsMSSQL) btnMigration.Visibility = Visibility.Collapsed;
            else btnMigration.Visibility = Visibility.Visible;
            
        }

        private void refreshForms_Click(object sender, RoutedEventArgs e)
        {
            // While isEditForm is set, refresh does nothing.
            if (isEditForm)
            {
            }
            else
                refreshList();
            
        }

        /// <summary>
        /// Takes the string values stored in a favourite; dir, percat and per must parse as
        /// integers, or int.Parse throws. isLoadingProg stays true while the combo boxes and search
        /// text are restored, and the list is refreshed once after it is cleared.
        /// </summary>
        private void startFavorite( string dir, string percat, string y, string per, string fil)
        {
            isLoadingProg = true;
            set1.LastDirIndex = int.Parse(dir);
            set1.PerCatIndex = int.Parse(percat);
            set1.year = y;
            set1.PerIndex = int.Parse(per);

            // Runs after set1 is filled, so it gets the favourite's values.
            restoreComboBoxes(null);
            panelSearch1.setSavedValue(fil);

            isLoadingProg = false;
            refreshList();
        }

        private void cbFaviriteTest_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // After a favourite is applied, the selection is set back to null so the same
            // favourite can be picked again. That reset raises this event once more with a null
            // item, which returns at the check.
            var fii = this.cbFaviriteTest.SelectedItem as FavoriteItem;
            if (fii == null) return;

            startFavorite(fii.dir, fii.percat, fii.year, fii.per, fii.filter);

            //сбрасывем
            this.cbFaviriteTest.SelectedItem = null;

        }


        /// <summary>
        /// Adds one item element under the document root with all seven attributes and returns it,
        /// so the caller can wrap it in a FavoriteItem.
        /// </summary>
        private XmlElement appendFavoriteItem(XmlDocument doc, string name, string dir, string percat, string y, string per, string filter, string guid)
        {
            var ff = doc.CreateElement("item");
            

            ff.SetAttr("name", name, true);
            ff.SetAttr("dir", dir, true);
            ff.SetAttr("percat", percat, true);
            ff.SetAttr("year", y, true);
            ff.SetAttr("per", per, true);
            ff.SetAttr("filter", filter, true);
            ff.SetAttr("guid", guid, true);

            doc.DocumentElement.AppendChild(ff);

            return ff;
        }

        private XmlDocument getFavDocNew()
        {
            //создаем новый документ
            var doc1 = new XmlDocument();
            // A new favourites document has an empty root and declares windows-1251 encoding.
            var zg = "<?xml version='1.0' encoding='windows-1251'?><root></root>";
            doc1.LoadXml(zg);

            return doc1;
        }

        private void favoriteAdd_Click(object sender, RoutedEventArgs e)
        {
            //загружаем xml-файл

            try
            {

                // The validator rejects blank names; a blank or null result ends the handler.
                string название = FormAskString.askString("Добавление", this, ss => !String.IsNullOrWhiteSpace(ss));

                if (String.IsNullOrWhiteSpace( название)) return;


                // A null from getFavDocument means there is no existing document, so a new one is
                // started.
                var doc1 = getFavDocument();

                if (doc1 == null)
                {
                    //создаем новый документ
                     doc1 = getFavDocNew();
                }


                // Stores indexes, not values, for directory, period category and period, plus the
                // year text, the search text and a new guid. The indexes only make sense against
                // the same combo-box order.
                var fav = appendFavoriteItem(doc1, название,
                    cbDir1.SelectedIndex.ToString(), периодичность.SelectedIndex.ToString(),
                    cbYear1.SelectedValue as string, cbPeriods1.SelectedIndex.ToString(), 
                    panelSearch1.Text, System.Guid.NewGuid().ToString());

              
                // The file is saved before listFav gets the item, so a failed save leaves the list
                // unchanged.
                doc1.Save(getFavFullName());

                //добавляем в массив
                var fi = new FavoriteItem(fav);
                this.listFav.Add(fi);
                engineLib.tell("запись добавлена");
            }
            catch (Exception exx)
            {
                engineLib.runEx(exx);
            }


        }

        /// <summary>
        /// перевод в человекопонятный формат
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        private FavoriteItemVerbosed vervFav( FavoriteItem fi)
        {
            var map = PeriodItem.Map;

            FavoriteItemVerbosed ff = new FavoriteItemVerbosed();


            ff.Title = fi.Title;
            //вычитываем из комбобоксов фильтров
            var cf = cbDir1.Items[int.Parse( fi.dir)] as ComboBoxItem;

            // The directory combo item carries a DIR_KEEPER in Tag; the runtime type of its Dir
            // selects the period-category list from mapPerCats.
            var ddd11 = (DIR_KEEPER)cf.Tag;

            ff.dir = cf.Content.ToString();

            var z = ddd11.Dir.GetType();

            var index4 = mapPerCats[z];
            // The list is sorted in place with perCatSorter before indexing, so the stored percat
            // index refers to the sorted order.
            index4.Sort(perCatSorter);
            var index11 = index4[int.Parse( fi.percat)];
            ff.percat = index11.ToString();

            // The chosen category keys PeriodItem.Map, and the stored per index picks the period;
            // for example, percat 0 and per 2 give the third period of the first sorted category.
            // Any index out of range throws.
            var index12 = PeriodItem.Map[index11];
            var index13 = index12[int.Parse( fi.per)];

            ff.per = index13.ToString();

            ff.year = fi.year;
            ff.filter = fi.filter;

            return ff;
        }

        private void favoriteEdit_Click(object sender, RoutedEventArgs e)
        {

            // The editor gets listFav and vervFav for display. When it reports mody, the
            // favourites file is rebuilt from listFav alone, so the list's order and removals
            // become the file's contents.
            var win1 = new ValmeVex.forms.WinEditFavorites(this.listFav, vervFav);
            win1.Owner = this;
            win1.ShowDialog();

            if (win1.mody)
            {
     
                var favDocNew = getFavDocNew();
                foreach (FavoriteItem fii in listFav)
                {
                    appendFavoriteItem(favDocNew, fii.Title, fii.dir, fii.percat, fii.year, fii.per, fii.filter, fii.guid);
                }
               
                favDocNew.Save(getFavFullName());

            }
        }

        /// <summary>
        /// Developer check that loads the fns reference from a fixed path. For each item without a
        /// p2 attribute, it finds the processor by knd and version, creates it, and sorts its CSV
        /// line into the inactive, proc2018_hierar or other list. Active items also add a summary
        /// line, shown with a count=listed/total header.
        /// </summary>
        private void showSvejie_Click(object sender, RoutedEventArgs e)
        {


            try
            {
                XmlDocument xd1 = new XmlDocument();
                xd1.Load(@"d:\git\lorvetec\ValmeVex\bin\Debug\CU\ref_fns.xml");


                var nl1 = xd1.DocumentElement.SelectNodes("item");


                var ll = new List<string>();

                //получаем опись всех процессоров
                var processorsAll = getProcList();

                var proc_p_old = new List<string>();
                var proc_p = new List<string>();
                var proc_a = new List<string>();


                foreach (XmlNode n1 in nl1)
                {
                    // Items that have p2 are skipped entirely.
                    var aa1 = n1.Attributes["p2"];

                    var noda = n1.Attributes;

                    //отбираем неподходящие по периодичности
                    if (aa1 == null)
                    {

                        var aa44 = n1.Attributes["active"];
                        // bool.Parse throws if the active attribute does not hold true or false,
                        // and the outer catch shows the exception.
                        var isActive1 = bool.Parse(aa44.Value);

                        var procNum1 = noda["proc"].Value;

                        var ikon = @"          ";
                        var ass = "";

                        var pp = getProcInfo(processorsAll, n1);


                        //тут могло быть исключение
                        var ff1 = pp.FormInfo.createProcessor();

                        var lll = getLine(pp);

                        // Inactive items go only into proc_a and add no summary line.
                        if (!isActive1)
                        {
                            proc_a.Add(lll);
                            continue;
                        }


                        // proc2018_hierar processors are marked NEW and go to the new-list file;
                        // all others go to the old-list file.
                        if (ff1 is proc2018_hierar)
                        {
                            ikon = " NEW ,";
                            proc_p.Add(lll);
                        }
                        else
                        {
                            proc_p_old.Add(lll);
                        }


                        // The summary shows the assembly name of the created processor's type.
                        ass = ff1.GetType().Assembly.GetName().Name;

                        ll.Add(ikon + " " + noda["knd"].Value + ", proc=" + procNum1 + ", fn=" + noda["filename"].Value + ", "
                            + string.Format("ver={0} {1}    ass={2} ", noda["version"].Value, getShort( noda["title"].Value), ass)
                            );

                    }
                }

                var propp_a = string.Join("\r\n", proc_a);

                // Both lists are written one line per processor in code page 1251, overwriting
                // existing files.
                var enc1 = Encoding.GetEncoding(1251);

                var fn1 = @"d:/list_new.csv";
                var fn2 = @"d:/list_old.csv";

                System.IO.File.WriteAllText(fn1, string.Join("\r\n", proc_p), enc1);
                System.IO.File.WriteAllText(fn2, string.Join("\r\n", proc_p_old), enc1);


                //apped to top
                ll.Insert(0, $"count={ll.Count}/{nl1.Count}");


                engineLib.tell(string.Join("\r\n", ll));

            }
            catch (Exception exx)
            {
                // Any failure in loading, lookup, processor creation or writing is shown as text.
                engineLib.tell(exx.ToString());
            }

        }

        /// <summary>
        /// Cuts text longer than 40 characters to its first 40 plus "...", so a 50-character title
        /// becomes 43 characters; text of 40 or fewer is returned unchanged.
        /// </summary>
        private object getShort(string v)
        {
            int longs = 40;

            if (v.Length <= longs ) return v;

            var bb = v.Substring(0, longs) + "...";

            return bb;
        }

        /// <summary>
        /// Returns the first processor whose Knd and Version equal the node's attributes. With no
        /// match, block11[0] throws.
        /// </summary>
        private ProcInfo  getProcInfo(List<ProcInfo>  processorsAll, XmlNode n)
        {
            var noda1_knd = n.Attributes["knd"].Value;
            var noda1_version = n.Attributes["version"].Value;

            var block11 = processorsAll.Where(p => p.Knd == noda1_knd && noda1_version == p.Version).ToList();

            return block11[0];
        }

        /// <summary>
        /// Builds one semicolon-separated row: Knd, pure title, Prikaz and Prim with CRLF replaced
        /// by spaces so each processor stays on one line, then Version, the periods string and
        /// PeriodStart.
        /// </summary>
        private string getLine(ProcInfo pi)
        {

            var str = pi.Knd + ";" + pi.getTitlePure() + ";" + pi.Prikaz.Replace("\r\n", " ") + ";"
                + pi.Prim.Replace("\r\n", " ") + ";" + pi.Version + ";" +
                string.Format("{0};{1}", pi.getPeriodsAsString(), pi.PeriodStart);

            return str;
        }

    }
}
