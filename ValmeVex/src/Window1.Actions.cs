/*
 * Holds the main window's handlers for switching organisation, year and period and for acting on
 * the form selected in the list. Changing the organisation updates the engine-wide current
 * organisation, the window's currAbnId and the saved settings, then reloads the list; the year and
 * period combo boxes reload the list as well. Each form action (new, edit, clone, delete, journal,
 * import) goes through runCurrentForm with a lambda that receives the selected FormInfo. New forms
 * become either a primary calculation or a numbered correction chosen in askCorr. Cloning copies
 * the stored content into a processor found for the target period, and importing picks a loader by
 * form file name and checks format and requisites before starting the editor. Closing the window
 * releases the editor's block, offers to save changes, and stores the hierarchy width and
 * settings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Data.Sql;
using System.Reflection;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.forms;
using WpfFormsLib.classes.procInfos;
using CommonLib.SQL;
using ValmeVex.forms;
using WpfFormsLib.classes.interfaces.loaders;
using WpfFormsLib.classes.nabivalka;

namespace ValmeVex
{
    public partial class Window1
    {

        /// <summary>
        /// Makes the organisation current in three places: engineLib.abnCurr, the window field
        /// currAbnId and the settings value LastAbnId, which is how the last organisation is
        /// remembered. abn.Id must hold a value. The title then shows name and INN, for example
        /// name A and INN 123 with isUP set gives "[A 123] (режим УП)".
        /// </summary>
        private void showCurrAbonent(Abonent abn)
        {
            engineLib.abnCurr = abn;
            currAbnId = abn.Id.Value;
            engineLib.settHelper.LastAbnId = currAbnId;
            string isupText = abn.isUP ? " (режим УП)" : "";


            showTitle(string.Format("[{0} {1}]"+ isupText, abn.Name, abn.Inn));

            setCurrentUser();

        }
        //****************************************************************
        // combobox с абонентами
        private ComboBox getComboWithAbonents(bool withDel)
        {
            ComboBox ret = new ComboBox();
            loadAbonentsFromDB(ret, withDel);
            return ret;
        }
        //****************************************************************
        /// <summary>
        /// при смене организации
        /// </summary>
        /// <param name="a"></param>
        void activateAbonent(Abonent a)
        {
            showCurrAbonent(a);
            refreshList();
        }
        //***********************************************************
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (isEditForm)
            {
                var sum1 = getPanelNabivalka();
                if (sum1 != null)
                {
                    if (sum1.IsMody)
                    {
                        var pass = sum1.close_panel_Click(null, null);
                        if (!pass)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                    deleteBlocking(sum1 as PanelNabivalka);

                    // Only hierarchical 2018 processors have a hierarchy panel; its width is
                    // written to the user-folder settings so the next session can restore it.
                    var proc = sum1.getProc();
                    var p2018 = proc as proc2018_hierar;
                    if (p2018 != null)
                    {
                        saverInUserFolder.hierarWidth = p2018.getHierarWidth();
                        saverInUserFolder.save();
                    }
                    
                }
            }
            // Settings are saved on every close that is not cancelled, whether or not a form was
            // open.
            saveSettings();

            engineLib.log("******* работа программы завершена *******", false);
            
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// выбор периода
        /// </summary>
        private void cbPeriods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isReloadПериодичность) return;
            refreshList();
        }

        /// <summary>
        /// выбор направления: периодичность gets the period categories of the direction's forms,
        /// sorted with perCatSorter, and its first one is chosen
        /// </summary>
        private void cbDir1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isReset || cbDir1.SelectedItem == null) return;
            isReloadDir = true;
            периодичность.Items.Clear();
            var cats = mapPerCats[getSelectedDir().GetType()];
            cats.Sort(perCatSorter);
            foreach (var pc in cats)
                периодичность.Items.Add(new ComboBoxItem() { Content = engineLib.verbosePerCat(pc), Tag = pc });
            isReloadDir = false;
            if (периодичность.Items.Count > 0) периодичность.SelectedIndex = 0;
        }

        /// <summary>
        /// выбор периодичности: cbPeriods1 gets the periods of the category, and its first one is
        /// chosen, which reloads the list
        /// </summary>
        private void периодичность_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isReloadDir || периодичность.SelectedItem == null) return;
            isReloadПериодичность = true;
            cbPeriods1.Items.Clear();
            var dir = getSelectedDir();
            foreach (var p in PeriodItem.Map[getPerCatFromItem(периодичность.SelectedItem)])
            {
                p.setCurrDir(dir);
                cbPeriods1.Items.Add(p);
            }
            isReloadПериодичность = false;
            if (cbPeriods1.Items.Count > 0) cbPeriods1.SelectedIndex = 0;
        }

        /// <summary>
        /// выбор формы в списке
        /// </summary>
        private void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var pi = listView1.SelectedItem as ProcInfo;
            if (pi != null) setToolBarsDependOfCurFormInfo(pi.FormInfo);
        }

        /// <summary>
        /// настройки: on OK the settings are saved
        /// </summary>
        private void settings_Click(object sender, RoutedEventArgs e)
        {
            var w = new WinSettings(engineLib.settHelper);
            w.Owner = this;
            if (w.ShowDialog() == true)
                saveSettings();
        }

        /// <summary>
        /// Runs act on the FormInfo of the form selected in the list, with its file path set.
        /// Without a selection the user is told so, unless silent.
        /// </summary>
        void runCurrentForm(Action<FormInfo> act, bool silent)
        {
            var pi = listView1.SelectedItem as ProcInfo;
            if (pi == null || pi.FormInfo == null)
            {
                if (!silent) tellFormNotSelected();
                return;
            }
            setFullPath(pi.FormInfo);
            act(pi.FormInfo);
        }

        /// <summary>
        /// The login, the workstation and the form's period for journal texts, e.g. " user@WS1
        /// kvartal_1-2024"; PanelJournal finds a document's rows by that period.
        /// </summary>
        string getLoginAndWorkstationAndPeriod(FormInfo fi)
        {
            return " " + getLoginAndWorkstation() + " " + fi.PeriodOnForm.getFull();
        }
        /// <summary>
        /// выбор года
        /// </summary>
        private void cbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            periodLast = null;
            var ind = cbPeriods.SelectedIndex;
            reloadPeriods();
            
            // loadingDirs is raised only while the index is restored, and the list is then
            // refreshed once explicitly.
            loadingDirs = true;
            cbPeriods.SelectedIndex = ind;
            loadingDirs = false;
            refreshList();
        }
        /// <summary>
        /// проверка, что форма в заголовке файла реализует чтение из XML
        /// </summary>
        /// <param name="pro"></param>
        /// <returns></returns>
        private bool testRealizingXml(FormProcGeneric pro)
        {
            bool can_load = pro.isCanLoad();
            if (!can_load)
            {
                engineLib.tell("Для этого файла не реализована загрузка из XML!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs newForm on the form selected in the list.
        /// </summary>
        void new_Click(object sender, RoutedEventArgs e)
        {
            runCurrentForm((fi) => { newForm(fi); }, false);
        }
        
        /// <summary>
        /// Creates the processor and starts it with action "NEW" through runForm. The callback
        /// decides whether the form opens as a new correction, as a primary calculation, or not at
        /// all (CORR_DONTRUN).
        /// </summary>
        void newForm(FormInfo fi1)
        {


            try
            {
                FormProcGeneric pro = fi1.createProcessor();



                runForm(fi1, pro, "NEW", getLoginAndWorkstationAndPeriod(fi1), (fi) =>
                {
                    // A non-null last date means the form is already saved for this period, so a
                    // correction is created. Its default number is CorrMax + 1, capped at 999. For
                    // example, CorrMax 4 proposes 5. CorrMax 999 proposes 999, which askCorr
                    // rejects, so the dialog can then only be cancelled.
                    if (fi.getLastDate()!=null)
                    {
                        if(!testRealizingXml(pro)) 
                            return new CorrInfo(CORR_DONTRUN);

                        int newCorr = fi.CorrMax + 1;
                        if (newCorr > 999) newCorr = 999;
                        bool is_checked;
                        // IsDefPassCorrLoad presets the dialog's check box, and the user's final
                        // choice comes back in is_checked and is passed on in the CorrInfo.
                        int res=askCorr(newCorr, out is_checked, fi.ProcInfo.IsDefPassCorrLoad);
                        if (res != CORR_CANCEL)
                        {
                            // The processor is flagged as a new correction only when the user did
                            // not cancel; a cancel still returns CorrInfo(CORR_CANCEL) for
                            // runForm to handle.
                            if (pro is proc2018_hierar)
                            {
                                (pro as proc2018_hierar).IsNewCorr = true;
                            }
                        }
                        return new CorrInfo(res, is_checked);
                    }
                    else
                    {
                        // First opening of the form: res1 stays 0 unless the processor offers a
                        // question element. In that case WinAskBefore is shown; its result goes to
                        // fi.ObjectToSend, and closing it without confirming returns CORR_DONTRUN.
                        int res1 = 0;
                        var fact = pro.getElementToAsk();
                        if (fact != null)
                        {
                            var win = new WinAskBefore(fact);
                            win.Title = "Открытие формы";
                            if (win.ShowDialog() == true)
                            {
                                fi.ObjectToSend = win.getResult();
                            }
                            else
                            {
                                res1 = CORR_DONTRUN;
                            }


                           
                        }

                        return new CorrInfo(res1);
                    }
                });


                
            }
            catch (Exception e)
            {
                // Failures in creating or running the processor are reported through runEx instead
                // of propagating to the button handler.
                runEx(e);
            }
        }

        /// <summary>
        /// Opens the current correction of a saved form with action "CHANGE".
        /// </summary>
        void editForm(FormInfo fi1)
        {
            try
            {
                FormProcGeneric pro = fi1.createProcessor();
                runForm(fi1, pro, "CHANGE", getLoginAndWorkstationAndPeriod(fi1), (fi) => new CorrInfo(fi.Corr));
            }
            catch (Exception e)
            {
                runEx(e);
            }
        }

        /// <summary>
        /// Shows a numeric dialog and returns the entered correction number, or CORR_CANCEL if the
        /// dialog is dismissed; corrPass is false on cancel. The validator accepts any integer not
        /// below defa. For defa 5, 4 is refused and 5 or 7 is accepted. The extra 999 test refuses
        /// 999 when defa is already 999.
        /// </summary>
        int askCorr(int defa, out bool corrPass, bool is_checked)
        {
            var form = new FormAskNumeric2("Корректировка", "Введите номер корректировки (1-999):", defa);
            form.setChecked(is_checked);
            form.Owner = this;
            engineLib.setIconAndBackground(form);
            // A three-character limit keeps the number at 999 or below, matching the range in the
            // prompt.
            form.setMaxLength(3);

            form.checkText += (txt) =>
            {
                int num;
                if (!(int.TryParse(txt, out num)))
                    return "Должно быть целое число!";

                if (num < defa || num == 999 && defa == 999)
                {
                    return "Нельзя ввести номер корректировки меньший или равный уже существующему!";
                }
                return null;

            };
        
            corrPass = false;
            if (form.ShowDialog() == true)
            {
                corrPass = form.CorrPass;
                return form.Number;
            }
            else
                return CORR_CANCEL;
        }
        /// <summary>
        /// Builds an organisation object in memory only, with a fixed INN, name and requisite XML;
        /// nothing is read from or written to the database.
        /// </summary>
        Abonent getTestAbn()
        {
            Abonent abn = new Abonent();

            abn.Inn = "7725000888";
            abn.Name = "Моя организация";
            abn.xml = "<?xml version=\"1.0\" encoding=\"windows-1251\"?>  \r\n<root>   \r\n<selhox>False</selhox>   \r\n<neselhox>True</neselhox>   \r\n<ip>False</ip>   \r\n<taxcode1>7</taxcode1>   \r\n<taxcode2>8</taxcode2>   \r\n<okopf>100</okopf>   \r\n<doc_udostov>40</doc_udostov>   \r\n<doc_podtver>41</doc_podtver>   \r\n<obosob>    \r\n    <row>     \r\n<name>23</name>     <inn>24</inn>     <kpp>25</kpp>     <ogrn>26</ogrn>     <number>27</number>    </row>    <row>     <name>28</name>     <inn>29</inn>     <kpp>30</kpp>     <ogrn>31</ogrn>     <number>32</number>    </row>   </obosob>   <emplo>    <row>     <fio>12</fio>     <dolg>13</dolg>     <inn>14</inn>    </row>    <row>     <fio>15</fio>     <dolg>16</dolg>     <inn>17</inn>    </row>    <row>     <fio>Петров</fio>     <dolg>технолог</dolg>     <inn>772500002010</inn>    </row>   </emplo>   \r\n\r\n<panelUl1>    \r\n    <name>Моя организация</name>    \r\n    <fam>1</fam>    <ima>2</ima>    <otch>3</otch>    \r\n    <inn>7725000900</inn>    \r\n    <kpp>772502002</kpp>    \r\n\r\n<ogrn>6</ogrn>   </panelUl1>   \r\n\r\n<panel_predst>    <name>33</name>    <fam>34</fam>    <ima>35</ima>    <otch>36</otch>    \r\n\r\n<inn>37</inn>    \r\n<kpp>38</kpp>    \r\n<ogrn>39</ogrn>   \r\n</panel_predst>  </root>";
            return abn;
        }

        void tellFormNotSelected()
        {
            engineLib.tell("Не выбрана форма");
        }
        /// <summary>
        /// Runs editForm on the form selected in the list.
        /// </summary>
        void edit_Click(object sender, RoutedEventArgs e)
        {
            

            runCurrentForm((fi) => { editForm(fi); }, false);
        }

        /// <summary>
        /// Shortcut to engineLib.log with its default arguments.
        /// </summary>
        void log(string s)
        {
            engineLib.log(s);
        }

        /// <summary>
        /// берем список обработчиков "вида документа" (одна и та же форма за один и тот же год, возможно, разные периоды)
        /// и по ним определяем начало первого документа и конец последнего документа; возвращаем структуру из 2 периодов
        /// </summary>
        PeriodInfo[] getWholePeriod(List<ProcInfo> list)
        {
            var t21 = list.Select(l => l.PeriodStart).ToList();
            t21.Sort();

            var t22 = list.Select(l => l.PeriodEnd).ToList();
            t22.Sort();

            PeriodInfo[] arr = { t21.First(), t22.Last() };

            return arr;
        }

        /// <summary>
        /// выдает для переданного обработчика все остальные отчеты (и в ту, и в другую сторону за год)
        /// ** без учета отчетного периода **
        /// </summary>
        List<ProcInfo> getSimularProcs(ProcInfo pr)
        {
            var ffn = pr.getFormFilename();

            var procList = getProcList();

            var second = procList.Where(l => l.IsActive() && l.getFormFilename() == ffn && l.Params == pr.Params).ToList();
            
            
            return second;
        }

        /// <summary>
        /// клонирование
        /// </summary>
        private void clone_Click(object sender, RoutedEventArgs e)
        {
            runCurrentForm((fi) => {

                bool hasCorr = fi.getIsHasCorr();
                if (!hasCorr)
                {
                    engineLib.tell("Нельзя добавить(скопировать) форму, если она еще не сохранялась!");
                    return;
                }

                if (fi != null)
                {
                    var second = getSimularProcs(fi.ProcInfo);
                    var perAll = getWholePeriod(second);
                    var abn1 = getSelectedAbn(false);
                    var goal = new WinSelectPeriod(abn1, second, getSelectedPeriodInfo(), perAll[0], perAll[1],sql);
                    log("диалог клонирования периода...");
                    if (goal.ShowDialog() == true)
                    {


                        var per2 = goal.getPeriod();

                        log("выбрали целевой период: " + per2);
                        log("текущий обработчик: " + fi.Proc.GetType().Name);
                        var procList = getProcList();
                        List<ProcInfo> newProcs = new List<ProcInfo>();
                        foreach (var l in procList)
                        {
                            var ffn = l.getFormFilename();
                            var ffnCurr = fi.Proc.getFormFilename();

                            // The target period must lie within the processor's range, inclusive
                            // at both ends, and the form file name and Params must match the
                            // current processor.
                            if (per2 >= l.PeriodStart && per2 <= l.PeriodEnd && ffn == ffnCurr && l.Params == fi.Proc.Params)
                            {
                                newProcs.Add(l);
                            }
                        }
                        if (newProcs.Count == 0)
                        {
                            engineLib.tell("Не найдено обработчиков за период {0} для формы {1}", per2, fi.Proc.GetType().Name);
                            return;
                        }
                        else
                        {
                            log("найден обработчик: " + newProcs[0].GetType().Name);
                        }
                        //вычисляем обработчик по первому попавшемуся варианту периодов
                        var ProcInfoNew = newProcs[0];
                        
                        
                        // setFullPath is called on the target FormInfo before createProcessor, so
                        // the new processor is built with that path.
                        setFullPath(ProcInfoNew.FormInfo);

                        var pro = ProcInfoNew.FormInfo.createProcessor();
                        cloneNewWay(per2, pro, fi);
                    }
                    else
                    {
                        log("отмена");
                    }

                }
            }, false);
        }
       

        /// <summary>
        /// новый метод клонирования
        /// </summary>
        private void cloneNewWay(PeriodInfo perNew1, FormProcGeneric proc1, FormInfo fiCurr)
        {
            int filestoreCode= fiCurr.getFilestoreCodeFromCurrentCorr();

            // For the file store, a missing folder or file for the code stops cloning before
            // anything is inserted.
            if(!fiCurr.Sql.IsMSSQL && !FilestoreHelper.isFileExistByCode(filestoreCode))
            {
                engineLib.tell(string.Format("Не найдена папка с кодом [{0}] или файл в ней.", filestoreCode));
                return;
            }
            

            // The clone always becomes a primary calculation (Corr 0) in the new period, whatever
            // correction it was copied from.
            proc1.FormInfo.Corr = 0;
            proc1.FormInfo.PeriodOnForm = perNew1;
            if (fiCurr.Sql.IsMSSQL)
            {
                string fn1 = fiCurr.decompressToFileByFormCode(filestoreCode);
                
                resetPeriodAndCorrect(proc1, fn1);

                byte[] data = FormInfo.getArhivedBlob(fn1);

                proc1.FormInfo.insertPure1(data,-1);
            }
            else
            {
                int fscode;
                string oldFilename=FilestoreHelper.getFilenameByCode(filestoreCode);
                string newFilename = FilestoreHelper.getNewFilename(out fscode);

                File.Copy(oldFilename, newFilename);

                resetPeriodAndCorrect(proc1, newFilename);

                proc1.FormInfo.insertPure1(null, fscode);
                


            }

            // The journal entry uses action "NEW" with the clone's correction number, so the clone
            // appears in history like a newly created form.
            engineLib.addLogToDB(sql, proc1.FormInfo.AbnId.Value, proc1.FormInfo.Id, "NEW", "Корр " + proc1.FormInfo.Corr + getLoginAndWorkstationAndPeriod(proc1.FormInfo));

            engineLib.tell("Клонировано в период "+ perNew1.verboseAny());
            refreshList();
            return;
        }

        /// <summary>
        /// Applies only to generic_nbo and hierarchical 2018 processors; for others the file is
        /// left untouched. It removes the Период and НомКорр attributes from the Документ element
        /// directly under the root, so the copy does not keep the source's period and correction.
        /// The processor's own pre-clone correction then runs, and the file is overwritten in
        /// place.
        /// </summary>
        private void resetPeriodAndCorrect(FormProcGeneric proc1, string fn)
        {
            bool cnd1 = (proc1 is generic_nbo || proc1 is proc2018_hierar);
            if (!cnd1)
                return;


            XmlDocument doc9 = new XmlDocument();
            doc9.Load(fn);

            var node_root = doc9.DocumentElement.SelectSingleNode("Документ");
            
            // Without a Документ child, only the processor hook changes the document.
            if(node_root != null)
            {
                var sum2 = node_root.Attributes["Период"];
                var sum3 = node_root.Attributes["НомКорр"];

                if (sum2 != null)
                    node_root.Attributes.Remove(sum2);

                if (sum3 != null)
                    node_root.Attributes.Remove(sum3);
            }

            proc1.correctBeforeCloneIfNeeded(doc9);
            
            doc9.Save(fn);
        }

        /// <summary>
        /// Opens a 470×270 dialog with a PanelJournal for the selected form, identified by form id,
        /// organisation, correction and the form's period as text. Exceptions raised here are shown
        /// through runEx.
        /// </summary>
        private void btnShowJournal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                engineLib.log("открываем журнал...", false);
                var w = new CommonWpfLib.forms.WinCommonDialog();
                w.Title = "Журнал";
                w.Width = 470;
                w.Height = 270;
                engineLib.setIconAndBackground(w);
                w.Owner = this;
                w.ShowInTaskbar = false;
                runCurrentForm((fi) =>
                {
                    var fiPer = fi.PeriodOnForm.ToString();

                    PanelJournal pj = new PanelJournal(sql, fi.Id, fi.AbnId.Value, fi.Corr, fiPer);
                    if (fi != null)
                    {
                        w.init(pj);
                        if (w.ShowDialog() == true)
                        {
                        }
                    }
                }, false);
            }
            catch (Exception ex)
            {
                engineLib.runEx(ex);
            }
        }


        /// <summary>
        /// удаление
        /// </summary>
        private void delete_Click(object sender, RoutedEventArgs e)
        {
            runCurrentForm((fi) =>
            {
                if (sql.IsMSSQL)
                {
                    var ii2 = getFormIdentifierForBlock(fi);
                    var recs = getBlockRecords(ii2);

                    if (recs.Count > 0)
                    {
                        var userMach = getCurUserAndMachine();
                        if (recs[0].UserAndWorkst != userMach)
                        {
                            string aded = " [" + recs[0].getWhoBlockedWithoutBracets() + "]";
                            engineLib.tell("Нельзя удалить расчет, пока форма блокирована пользователем" + aded + ".");

                            return;
                        }
                    }
                }

                string msg = "";
                if (fi.Corr == 0)
                {
                    if (fi.CorrMax == 0)
                        msg = "Удалить первичный расчет?";
                    else
                        msg = "При удалении первичного расчета будут автоматически удалены все уточненные расчеты для данного документа за выбранный период. Продолжить?";
                }
                else
                {
                    msg = "Удалить корректировку " + fi.Corr + "?";
                }
                if (!engineLib.ask(msg)) return;
                try
                {
                    // The correction number is kept before deleting so the journal entry names the
                    // correction that was removed.
                    int oldCorr = fi.Corr;
                    if (fi.Corr == 0)
                        fi.deleteHistory();
                    else
                        fi.deleteHistoryOneCorr();

                    engineLib.addLogToDB(sql, getSelectedAbn(false).Id.Value, fi.Id, "DEL", "Корр " + oldCorr + getLoginAndWorkstationAndPeriod(fi));

                    refreshList();
                }
                catch (Exception w2)
                {
                    runEx(w2);
                }
            }, false);
        }
        /// <summary>
        /// выход
        /// </summary>
        private void exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Загрузчики из плагинов
        /// </summary>
        /// <param name="m"></param>
        void loadFromPlugins(Dictionary<string, Type> m)
        {
            string path1 = engineLib.getFull_CU_pathOnly() + "\\plugins";
            engineLib.log("читаем плагины загрузчиков: " + path1);
            if (Directory.Exists(path1))
            {
                string[] files = Directory.GetFiles(path1, "*.dll");
                engineLib.log("нашли библиотек: " + files.Length);
                foreach (var f in files)
                {
                    var assem = Assembly.LoadFrom(f);

                    var types = assem.GetTypes();

                    foreach (var t in types)
                    {
                        List<Type> traits = new List<Type>(t.GetInterfaces());


                        if (traits.Contains(typeof(IFormLoader)))
                        {
                            engineLib.log(string.Format("нашли реализатор интерфейса {0}: {1}", nameof(IFormLoader), t.Name));
                            var c = t.GetCustomAttributes(false);

                            if (c != null && c.Length > 0
                                && c[0] is LoaderAtrAttribute)
                            {
                                var at = c[0] as LoaderAtrAttribute;

                                if (!m.ContainsKey(at.Name))
                                {
                                    m.Add(at.Name, t);
                                    engineLib.log("добавлено в словарь с ключом " + at.Name);
                                }
                                else
                                {
                                    engineLib.log("ключ уже есть в словаре: " + at.Name);
                                }
                            }
                            else
                            {
                                engineLib.log("для типа не задан атрибут LoaderAtr");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fixed map from form file name to loader type, built anew on each call. load_Click looks
        /// up the file name of the selected form's FilePath in it.
        /// </summary>
        private Dictionary<string,Type> getMapLoaders()
        {
            var mapLoaders = new Dictionary<string, Type>();
            mapLoaders.Add("szv_odv1_2019", typeof(LoaderSzvOdv2019));
            mapLoaders.Add("szv_ish_2019", typeof(LoaderSzvIsh2019));
            mapLoaders.Add("szv_stazh_2019", typeof(LoaderStazh18to31));
            mapLoaders.Add("szv_korr_2019", typeof(LoaderSzvKorr18to31));

            return mapLoaders;
        }

        /// <summary>
        /// загрузка формы из XML-файла
        /// </summary>

        //**************************************************************************
        private void load_Click(object sender, RoutedEventArgs e)
        {
            
            runCurrentForm((fi1) =>
            {
                
                try
                {
                    var abn1 = getSelectedAbn(false);
                    if (abn1 == null) return;

                    abn1.initViaXml();

                    string fileToLoad;

                    var pro = fi1.createProcessor();
                    
                    XmlDocument doc3=new XmlDocument();
                    try
                    {
                        using (var file_1t = engineLib.getStreamFromFile(fi1.FilePathWithExt))
                        {
                            doc3.Load(file_1t);
                            file_1t.Close();
                        }
                    }
                    catch (Exception ee1)
                    {
                        engineLib.runEx(ee1);
                        return;
                    }


                    OpenFileDialog ofd = new OpenFileDialog();


                    if(pro is proc2018_hierar)
                    {
                        ofd.Filter = (pro as proc2018_hierar).getFilterForImportFile2018(engineLib.abnCurr,doc3);
                    }
                    else
                        ofd.Filter = pro.getFilterForImportFile(engineLib.abnCurr);


                    // The initial folder is the last import folder, falling back to the save path
                    // when no import folder is set or it no longer exists.
                    string ini1 = fi1.Proc.Dir.getInitialDirToLoad();

                    if (String.IsNullOrWhiteSpace(ini1))
                        ini1 = fi1.Proc.Dir.getPathToSave();

                    if (!String.IsNullOrWhiteSpace(ini1))
                    {
                        //если каталога уже нет
                        if (!Directory.Exists(ini1))
                            ini1 = fi1.Proc.Dir.getPathToSave();

                        ofd.InitialDirectory = ini1;
                    }

                    if (ofd.ShowDialog() == true)
                    {
                        fileToLoad = ofd.FileName;

                        // The chosen folder is remembered and settings are saved at once, before
                        // the file is loaded or checked.
                        fi1.Proc.Dir.setPathForImport(Path.GetDirectoryName(ofd.FileName));
                        saveSettings();
                    }
                    else return;

                    var doc = new XmlDocument();
                    doc.PreserveWhitespace = true;


                    try
                    {
                        using (var file_1t = engineLib.getStreamFromFile(fileToLoad))
                        {
                            {

                                doc.Load(file_1t);

                            }

                            file_1t.Close();
                        }
                    }
                    catch(Exception ex)
                    {
                        engineLib.runEx(ex);
                        return;
                    }

                        

                   
                    //если обычные загрузчики не подходят, созд-м спецзагрузчик
                    IFormLoader loader = null;


                    // Special loaders are chosen by the form's file name. The map is checked last,
                    // so its entries take priority; for example, "szv_stazh_2019" gets
                    // LoaderStazh18to31.
                    var fn9 = Path.GetFileName(fi1.FilePath);

                    if (fn9 == "szv_stazh_2018")
                    {
                        loader = new LoaderStazh2018();
                    }
                    if (fn9 == "ndfl2_506")
                    {
                        loader = new Loader2Ndfl506();
                    }
                    var fn1 = Path.GetFileName(fi1.FilePath);
                    var mapLoaders = getMapLoaders();
                    if(mapLoaders.ContainsKey(fn1))
                    {
                        var ty1 = mapLoaders[fn1];
                        loader = (IFormLoader)Activator.CreateInstance(ty1);
                    }

                    bool ourOrg = true;

                    // With a special loader, the format, version and organisation checks below are
                    // skipped and ourOrg stays true.
                    if (loader != null)
                    {
                        //подгружаемый загрузчик
                        //передается ниже после проверки реквизитов
                    }
                    else
                    {

                        // A null result means the processor has no format check and import stops.
                        // Otherwise each mismatch is shown on its own line under a heading, as
                        // "wrong (ожидалось: expected)".
                        var vec = pro.checkImportingFormat(doc);
                        if (vec == null)
                        {
                            engineLib.tell("Проверка форматов не реализована в " + pro.GetType().Name);
                            return;
                        }
                        if (vec.Count > 0)
                        {
                            var list = vec.Select(e1 => e1.wrong + " (ожидалось: " + e1.expected + ")").ToList();
                            list.Insert(0, "Формат не соответствует:");
                            string mm = String.Join("\r\n", list.ToArray());

                            engineLib.tell(mm);
                            return;
                        }

                        // A non-null version message is a question; declining it stops the import.
                        string m1 = pro.checkImportingVersFormat(doc);
                        if (m1 != null)
                        {
                            if (!engineLib.ask(m1)) return;
                        }

                        Abonent abn2;
                        try
                        {
                            if (pro is proc2018_hierar)
                            {
                              abn2 = (pro as proc2018_hierar).readAbonentDataFromXml2018(doc,doc3);
                            }
                            else
                            abn2 = pro.readAbonentDataFromXml(doc);
                        }
                        catch (Exception ee)
                        {
                            engineLib.runEx(new Exception("Ошибка получения данных об организации!", ee));
                            return;
                        }

                        // A file without readable organisation data is accepted as belonging to
                        // the current organisation.
                        if (abn2 == null)
                            ourOrg = true;
                        else
                            ourOrg = pro.compareAbonents(abn2, abn1);
                    }
                    // Processors that do not need organisation data in the XML always pass the
                    // requisite test, and developer mode below forces it to pass.
                    ourOrg = !pro.NeedAbnInfoInXml | ourOrg;

                    if (engineLib.IsDevMode)
                    {                        
                        ourOrg = true;
                    }

                    // The loader, possibly null, is given to the processor before the pre-import
                    // check and start.
                    pro.setLoader(loader);    

                    if (ourOrg)
                    {
                        bool pass;
                        if (pro is proc2018_hierar)
                        {
                            pass = (pro as proc2018_hierar).isAllGoodBeforeImport2018(doc,doc3);
                        }
                        else
                            pass = pro.isAllGoodBeforeImport(doc);
                        if (pass)
                        {
                            pro.IsLoadingExternal = true;

                            FileInfo fifo = new FileInfo(fileToLoad);
                            log(string.Format("импортируем файл {0}, размер {1}",fileToLoad, CommonLib.FileUtils.verbolizeFileSize(fifo.Length)));

                            // The imported document replaces the form's XML. The action is "NEW"
                            // when the form has no last date and "CHANGE" otherwise, and
                            // correction -1 is passed to start.
                            fi1.DocXml = null;
                            fi1.DocXml = doc;



                            String ca = "CHANGE";
                            if(String.IsNullOrWhiteSpace(fi1.LastDate))
                            {
                                ca = "NEW";
                            }
                            pro.setWayWhereImportedFrom(fileToLoad);
                            start(pro, ca, getLoginAndWorkstationAndPeriod(fi1),new CorrInfo(-1), false);

                            // After start returns, a notice with bold parts tells the user that
                            // auto-calculated fields were recalculated and asks them to check the
                            // form.
                            var tb1 = new TextBlock();
                            tb1.Inlines.Add(new Run("Поля с авторасчетом после импорта файла"));
                            tb1.Inlines.Add(new Bold(new Run(" пересчитаны ")));
                            tb1.Inlines.Add(new Run("автоматически с учетом данных, имеющихся в Комита Учет! "));
                            tb1.Inlines.Add(new Bold(new Run("Пожалуйста, проверьте корректность заполнения формы!")));
                            engineLib.tell(tb1);

                        }
                        else
                        {
                            engineLib.tell("Документ не может быть импортирован!");
                        }

                    }
                    else
                    {
                        engineLib.tell("Не совпадают реквизиты текущей организации и организации в импортируемом файле.");
                    }
                }
                catch (Exception ee)
                {
                    // Any error in the import is logged in full; developer mode also shows the
                    // full text, and otherwise a short message points to the log.
                    engineLib.log(ee.ToString());
                    if (engineLib.IsDevMode)
                    {
                        engineLib.tell(ee.ToString());
                    }
                    else
                        engineLib.tell("Ошибка загрузки документа (подробности см. в логе).");
                }

            }, false);
        }

        Abonent findAbnInBase(Abonent abnBase)
        {
            var res = sql.ExecuteQuery(string.Format("select * from [abonent] where abn_inn='{0}'", (abnBase.Inn ?? "").Replace("'", "''")));

            return null;
        }
        //************************************************************************
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// кнопка "О программе"
        /// </summary>
        private void bntAbout_Click(object sender, RoutedEventArgs e)
        {
            WinAbout f = new WinAbout();
            f.Owner = this;
            f.init(engineLib.VerProg);
            f.ShowDialog();
        }
    }


}
