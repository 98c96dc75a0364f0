/*
 * Edits a module's settings, which come from two XML sources. One is a Settings block copied out
 * of the caller's document. The other is an external XML file whose root holds PaymentSystem
 * elements, each with leaf parameter elements and PLSC children. SetSettings must run first: it
 * builds the working copy of Settings, loads the external file and fills the payment-system tree.
 * Picking a tree node fills the PLSC tree and the two name/value grids. The Validating handlers on
 * the text boxes and grids write edits straight into the external document when focus leaves them.
 * CheckSettings checks the external document against a slash-separated path, and GetSettings
 * writes Settings back into the caller's document and saves the external file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;

namespace LorroDex
{
    public partial class UserControlEditSettings : UserControl
    { 
        /// <summary>
        /// Document passed to SetSettings, kept as given; edits go to the copy held in docSettings.
        /// </summary>
        XmlDocument? docIni;
        /// <summary>
        /// Module element whose Settings child is edited. GetSettings writes back into it, and Load
        /// uses whether it is set to choose which tab page stays.
        /// </summary>
        XmlNode? parentNode;
        /// <summary>
        /// The Settings element inside docSettings that the Add helpers extend. It is a copy, so
        /// the caller's document is untouched until GetSettings.
        /// </summary>
        XmlNode? parentSet;
        /// <summary>
        /// The caller's original Settings element, or null when SetSettings had to build a new one
        /// with AddSettings.
        /// </summary>
        XmlNode? parentSetIni;

        /// <summary>
        /// Scratch document with a MetaData root that holds the working copy of Settings;
        /// SetSettings reloads it on every call.
        /// </summary>
        XmlDocument docSettings = new XmlDocument();

        /// <summary>
        /// Node whose inner text is a slash-separated element path checked by CheckSettings, for
        /// example "PaymentSystem/PLSC".
        /// </summary>
        XmlNode? pathSettingsNode;
        /// <summary>
        /// curFileName holds only the file name; curFullFileName is the resolved path that
        /// GetSettings saves docExternal to.
        /// </summary>
        string curFileName = "";
        string curFullFileName = "";
        /// <summary>
        /// External settings document. Every tree and grid edit writes into it directly, and it
        /// reaches disk only through GetSettings.
        /// </summary>
        XmlDocument docExternal = new XmlDocument();
        /// <summary>
        /// Maps the trimmed Value attribute of each listed PaymentSystem to its element; the sorted
        /// key order is the order shown in the tree.
        /// </summary>
        SortedList<string, XmlNode> listPS = new SortedList<string, XmlNode>();
        /// <summary>
        /// Same kind of map, covering only the PLSC children of the currently selected payment
        /// system; it is rebuilt on each selection.
        /// </summary>
        SortedList<string, XmlNode> listPLSC = new SortedList<string, XmlNode>();

        /// <summary>
        /// Holds tablePS and tablePLSC so that both binding sources can bind by table name; a new
        /// set is created for each external file loaded.
        /// </summary>
        DataSet? baseDataSet;
        public class ComboBoxData
        {
            public int id;
            public int code;
            public string? name;
            public string? descr;
            public string? ids;
            public XmlNode? node;
            public override string? ToString()
            {
                // An empty or null descr falls back to name. For example, descr "" with name "A"
                // gives "A".
                if (descr != null && descr.Length > 0) return descr;
                return name;
            }
        }
        /// <summary>
        /// Tree node that carries the PaymentSystem element it stands for. The tree draws its Text,
        /// which SetListBoxPSData sets to the map key, not the ToString result.
        /// </summary>
        public class TreeNodePS : TreeNode
        {
            public string? name;
            public string? descr;
            public XmlNode? node;
            public TreeNodePS(string text):base(text) { }
            public TreeNodePS()
            {
            }
            public override string? ToString()
            {
                if (descr != null && descr.Length > 0) return descr;
                return name;
            }
        }
        /// <summary>
        /// PLSC counterpart of TreeNodePS; dataGridViewPLSC_Validating swaps its node reference
        /// when it replaces the element.
        /// </summary>
        public class TreeNodePLSC : TreeNode
        {
            public string? name;
            public string? descr;
            public XmlNode? node;
            public TreeNodePLSC(string text) : base(text) { }
            public TreeNodePLSC()
            {
            }
            public override string? ToString()
            {
                if (descr != null && descr.Length > 0) return descr;
                return name;
            }
        }
        /// <summary>
        /// Two-column tables (EName, EValue) built by MakeTable. Each is refilled on selection and
        /// read back by the matching grid Validating handler.
        /// </summary>
        DataTable? tablePS;
        DataTable? tablePLSC;

        /// <summary>
        /// masterBindingSource feeds dataGridViewPS and detailBindingSource feeds dataGridViewPLSC;
        /// both point at baseDataSet by table name.
        /// </summary>
        BindingSource masterBindingSource = new BindingSource();
        BindingSource detailBindingSource = new BindingSource();

        public UserControlEditSettings()
        {
            InitializeComponent();
        }

        private void buttonF_Click(object sender, EventArgs e)
        {
            // A non-empty path becomes the dialog's start folder. Only an OK result replaces the
            // text, so cancelling keeps the old value.
            if (textBoxF.Text.Trim().Length > 0)
            {
                folderBrowserDialog1.SelectedPath = textBoxF.Text.Trim();
            }
            if (folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                textBoxF.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Returns the folder path trimmed; SetTextBoxData trims the same way, so surrounding
        /// spaces never survive a round trip.
        /// </summary>
        public string GetTexBoxData()
        {
            return textBoxF.Text.Trim();
        }


        public void SetTextBoxData(string txt)
        {
            textBoxF.Text = txt.Trim();
        }


        private void UserControlEditSettings_Load(object sender, EventArgs e)
        {
            try
            {
                // Only tabPageUCS stays; the other three pages are taken out of the tab control at
                // load. A page used only through SetTextBoxData (no SetSettings, so no parentNode)
                // keeps the folder page tabPageS instead.
                TabPage keep = parentNode == null ? tabPageS : tabPageUCS;
                tabControl1.TabPages.Remove(tabPageE);
                tabControl1.TabPages.Remove(keep == tabPageS ? tabPageUCS : tabPageS);
                tabControl1.TabPages.Remove(tabPageSO);
                tabControl1.SelectedTab = keep;
                // Mono's TabControl leaves the remaining page hidden after the removals.
                tabControl1.SelectedTab.Show();
            }
            catch (System.Exception ex)
            {
                // Errors here are shown, not thrown, so the control still loads with whatever
                // pages remain.
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SetSettings(XmlDocument? doc, XmlNode? parentNode, XmlNode? pathSettingsNode)
        {
            // Both checks throw the same message, and nothing is stored if either fails.
            if (doc == null || doc.DocumentElement == null) throw new System.Exception("Не найдено описание модуля");
            if (parentNode == null) throw new System.Exception("Не найдено описание модуля");
            docIni = doc;
            this.parentNode = parentNode;
            this.pathSettingsNode = pathSettingsNode;

            // LoadXml replaces what the document held, so a second SetSettings call starts from an
            // empty MetaData root instead of piling up Settings copies.
            docSettings.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
            parentSetIni = null;

            parentSet = parentNode.SelectSingleNode("Settings");
            if (parentSet != null)
            {
                parentSetIni = parentSet;
                // ImportNode with deep true copies the whole subtree into docSettings, so edits
                // made through parentSet leave the caller's document alone until GetSettings.
                parentSet = docSettings.ImportNode(parentSetIni, true);
                docSettings.DocumentElement!.AppendChild(parentSet);
            }
            else
            {
                // AddSettings assigns parentSet itself and adds one Format and one Dir under it.
                AddSettings();
            }


            // Each Format calls SetExternalData, which reloads docExternal and rebuilds the
            // tables. With several Format elements, the last one's file is what stays on screen
            // and what GetSettings saves.
            XmlNodeList lnodes = parentSet!.SelectNodes("ProcessingFormats/Format")!;
            foreach (XmlNode node in lnodes)
            {
                // A module without settings gets a new Format with no external file to show yet.
                if (parentSetIni != null)
                    SetExternalData(node);
            }
            // Fallback for settings that have no ProcessingFormats/Format entries but do have a
            // ProcessingFormat child directly under Settings. When neither exists, nothing is
            // loaded and docExternal keeps what it held before.
            if (lnodes!.Count <= 0)
            {
                XmlNode? node = parentSet.SelectSingleNode("ProcessingFormat");
                if (node != null)
                {
                    SetExternalData(node);
                }
            }

        }

        //Проверяем внешний файл настроек
        public void CheckSettings()
        {
            // Throws before touching docExternal when pathSettingsNode is missing or its text is
            // blank.
            string ss = "";
            XmlNode px = this.pathSettingsNode!;
            if (px == null || px.InnerText.Trim().Length <= 0) throw new System.Exception("Не задан 'SettingsPath'");
            ss = px.InnerText.Trim();

            string s = ss;
            // For example, "PaymentSystem/PLSC" splits into two names. The check then needs at
            // least one PaymentSystem under the root and exactly one PLSC under every
            // PaymentSystem.
            string[] split = s.Split(new Char[] { '/' });

            string msgp = "";
            string msg = "";

            try
            {
                // msg is passed as the message prefix, and msgp receives the path reached; the
                // caller only sees the exception text.
                this.CheckPS(docExternal.DocumentElement!, split, 0, msg, ref msgp);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }
        //Рекурсивный элемент
        private void CheckPS(XmlNode xp, string[] split, int idx, string msgp, ref string msg)
        {
            string msgs = "";
            XmlNodeList? xnodes = null;

            // Extends the message path, for example to "/PaymentSystem", and selects the children
            // of xp named split[idx].
            msgs = msgp;
            msgs += "/" + split[idx];
            xnodes = xp.SelectNodes(split[idx]);

            // Intermediate levels recurse into every match and add its Value attribute, so
            // messages read like "/PaymentSystem[PS0]/PLSC". The recursion runs before this
            // level's count check, so a fault deeper down is reported first.
            if (idx < split.Length - 1)
            {
                //проверяем все дочерние элементы 
                foreach (XmlNode nodes in xnodes!)
                {
                    this.CheckPS(nodes, split, idx + 1, msgs + "[" + nodes.Attributes!["Value"]!.Value + "]", ref msg);
                }
            }

            msg = msgs;
            // No match at any level fails. Only the last level also fails on more than one match,
            // so intermediate names may repeat.
            if (xnodes!.Count <= 0) throw new System.Exception("В файле '" + curFullFileName + "' не найден элемент : " + msg);
            if (idx >= split.Length - 1 && xnodes.Count > 1) throw new System.Exception("В файле '" + curFullFileName + "' больше одного элемента : " + msg);
        }

        //Записываем в основной файл 
        public void GetSettings()
        {
            // Needs SetSettings to have run. The Settings copy is imported into the caller's
            // document, then replaces the old Settings in place or is appended when none existed.
            // The caller's document is changed only in memory here; only docExternal is written to
            // disk.
            XmlNode parent = docSettings.DocumentElement!.SelectSingleNode("Settings")!;
            parent = parentNode!.OwnerDocument!.ImportNode(parent, true);
            XmlNode? parentOld = parentNode!.SelectSingleNode("Settings");
            if (parentOld != null)
            {
                parentOld.ParentNode!.ReplaceChild(
                    parent, parentOld
                    );
            }
            else
            {
                parentNode!.AppendChild(parent);
            }
            //Сохраняем внешний файл настроек
            docExternal.Save(curFullFileName);
        }

        //Файл внешних настроек
        private void GetExternalDoc(string fName)
        {
            // The file name without folder is kept for display, and the full path is resolved
            // next.
            curFileName = System.IO.Path.GetFileName(fName);
            curFullFileName = fName;
            //Если относительный путь
            if (!System.IO.Path.IsPathRooted(curFullFileName))
            {
                // A relative name is resolved against the folder of the executing assembly, joined
                // with a backslash. For example, "ext.xml" becomes that folder followed by
                // "\ext.xml".
                curFullFileName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + curFullFileName;
            }

            // A missing file is not an error: the user is told, and docExternal starts as an empty
            // MetaData root. The file is written only when GetSettings saves it.
            if (!System.IO.File.Exists(curFullFileName))
            {
                //создаем новый
                MessageBox.Show(this, "Файл '" + curFullFileName + "' не найден.\r\nБудет создан новый.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                docExternal.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
                return;
            }

            //Загружаем описание внешних настроек
            try
            {
                docExternal.Load(curFullFileName);
            }
            catch (System.Exception ex)
            {
                // A file that fails to parse is treated like a missing one, so a later GetSettings
                // overwrites it with the new content.
                MessageBox.Show(this, "Ошибка загрузки файла '" + curFullFileName 
                    + "' :\r\n" + ex.Message + "\r\nБудет создан новый.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                docExternal.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
            }
        }

        private void AddSettings()
        {
            XmlDocument ndoc = new XmlDocument();
            // Skeleton with the four sections. parentSet must be appended before
            // AddProcessingFormat and AddWorkingDirectory run, because both look up their section
            // under it.
            ndoc.LoadXml("<Settings>" +
                "<WorkingDirectories></WorkingDirectories>" +
                "<PathSettings></PathSettings>" +
                "<PathOut></PathOut>" +
                "<ProcessingFormats></ProcessingFormats>" +
                "</Settings>");
            parentSet = docSettings.ImportNode(ndoc.DocumentElement!, true);
            docSettings.DocumentElement!.AppendChild(parentSet!);
            AddProcessingFormat();
            AddWorkingDirectory();
        }
        //Добавляет формат обработки
        private void AddProcessingFormat()
        {
            XmlDocument ndoc = new XmlDocument();
            // Format template whose ExternalFile/File and SettingsPath start empty, so it names no
            // external file until the user fills them in.
            ndoc.LoadXml("" +
                "  <Format>" +
                "   <Namespaces>" +
                "   </Namespaces>" +
                "   <FindData>" +
                "   </FindData>" +
                "   <ExternalFile>" +
                "       <File/>" +
                "       <SettingsPath/>" +
                "   </ExternalFile>" +
                "  </Format>");
            // The template is imported into parentSet's document first, because AppendChild
            // rejects a node owned by another document.
            XmlNode npr = parentSet!.OwnerDocument!.ImportNode(ndoc.DocumentElement!, true);
            XmlNode? parent = parentSet.SelectSingleNode("ProcessingFormats");
            // With the skeleton built by AddSettings, this section is present; the check matters
            // only for Settings built some other way.
            if(parent == null) throw new System.Exception("Не найден элемент 'ProcessingFormats'");
            parent!.AppendChild(npr);

            parent = npr!.SelectSingleNode("Namespaces");
            if (parent == null) throw new System.Exception("Не найден элемент 'Namespaces'");
            // Every new Format gets one default Namespace entry.
            AddNamespace(parent);

        }

        private void AddNamespace(XmlNode np)
        {
            XmlDocument ndoc = new XmlDocument();
            // A fixed namespace URI with prefix gp; calling this again adds the same entry again.
            ndoc.LoadXml("" +
                "       <Namespace>" +
                "           <Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri>" +
                "           <Prefix>gp</Prefix>" +
                "       </Namespace>");
            XmlNode npr = parentSet!.OwnerDocument!.ImportNode(ndoc.DocumentElement!, true);
            np!.AppendChild(npr);

        }
        private void AddWorkingDirectory()
        {
            XmlDocument ndoc = new XmlDocument();
            // One empty Dir/Path entry, appended under WorkingDirectories.
            ndoc.LoadXml("" +
                "  <Dir>" +
                "   <Path>" +
                "   </Path>" +
                "  </Dir>");
            XmlNode npr = parentSet!.OwnerDocument!.ImportNode(ndoc.DocumentElement!, true);
            XmlNode? parent = parentSet!.SelectSingleNode("WorkingDirectories");
            if(parent == null) throw new System.Exception("Не найден элемент 'WorkingDirectories'");
            parent!.AppendChild(npr);
        }

        //Запись внешних настроек
        private void SetExternalData(XmlNode xp)
        {
            XmlNode? xnodep = null;

            // Needs a non-empty ExternalFile/File under the Format; its trimmed text is the file
            // name or path.
            xnodep = xp.SelectSingleNode("ExternalFile/File");
            if (xnodep == null || xnodep.InnerText.Trim().Length <= 0) throw new System.Exception("Не задан 'ExternalFile/File'");
            GetExternalDoc(xnodep.InnerText.Trim());

            // Order matters here. The tables must exist before SetListBoxPSData, because selecting
            // the first tree node fires AfterSelect, which fills tablePS and tablePLSC.
            baseDataSet = new DataSet(this.Name);
            tablePS = MakeTable("tablePS", dataGridViewPS);
            tablePLSC = MakeTable("tablePLSC", dataGridViewPLSC);


            // Passing null and 0 selects the first payment system in sorted order.
            SetListBoxPSData(docExternal.DocumentElement!, null, 0);
        }

        private void SetListBoxPSData(XmlNode xp, XmlNode? xnew, int idx)
        {
            // Only direct PaymentSystem children of xp are read. Those without a Value attribute
            // are neither mapped nor shown, though they stay in the document.
            XmlNodeList px = xp.SelectNodes("PaymentSystem")!;
            TreeNodePS? nRet = null;
            TreeNodePS? nn = null;

            string tmpg = "";

            // The map and the tree are cleared together, so keys and tree nodes stay one to one.
            listPS.Clear();
            treeViewPS.Nodes.Clear();
            foreach (XmlNode psNode in px)
            {
                if (psNode.Attributes!["Value"] != null && psNode.Attributes!["Value"]!.Value != null)
                {
                    try
                    {
                        // SortedList.Add throws on a key already present, which is how duplicates
                        // reach the catch.
                        listPS.Add(psNode.Attributes!["Value"]!.Value!.Trim(), psNode);
                    }
                    catch
                    {
                        // The duplicate is renamed in the document itself. With two "VISA"
                        // entries, the first is added, Count becomes 1, and the second becomes
                        // "tmp1_VISA".
                        tmpg = "tmp" + listPS.Count + "_" + psNode.Attributes!["Value"]!.Value!.Trim();

                        MessageBox.Show(this, "Код платежной системы '" + psNode.Attributes!["Value"]!.Value!.Trim()
                             + "' уже существует.\r\nОн будет добавлен с кодом '" + tmpg + "'",
                            "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        psNode.Attributes!["Value"]!.Value = tmpg;
                        listPS.Add(tmpg, psNode);

                    }
                }
            }

            // Tree nodes are created in key order, not document order; for example "PS10" comes
            // before "PS2".
            foreach (string s in listPS.Keys)
            {
                nRet = new TreeNodePS();

                nRet.node = listPS[s];
                nRet.name = s;
                nRet.Text = nRet.name;
                treeViewPS.Nodes.Add(nRet);
                // Reference equality finds the tree node for an element the caller just added, so
                // that element ends up selected.
                if (nRet.node == xnew) nn = nRet;
            }

            if (nn != null)
            {
                treeViewPS.SelectedNode = nn;
            }
            else
            {
                if (treeViewPS.Nodes.Count > 0)
                {
                    // When no new element matched, idx picks a node by position, clamped to the
                    // range. With three nodes, idx 0 or less selects the first, 1 or 2 selects
                    // that index, and 3 or more selects the last. Setting SelectedNode fires
                    // AfterSelect, which loads the PLSC list and the grid.
                    if (idx <= 0)
                    {
                        treeViewPS.SelectedNode = treeViewPS.Nodes[0];
                    }
                    else if (idx < treeViewPS.Nodes.Count)
                    {
                        treeViewPS.SelectedNode = treeViewPS.Nodes[idx];
                    }
                    else
                    {
                        treeViewPS.SelectedNode = treeViewPS.Nodes[treeViewPS.Nodes.Count - 1];
                    }
                }
                else
                {
                    treeViewPS.SelectedNode = null;
                    textBoxPS.Text = "";
                }
            }

        }


        private void SetListBoxPLSCData(XmlNode xp, XmlNode? xnew, int idx)
        {
            // Same duplicate renaming and selection rules as SetListBoxPSData, applied to the PLSC
            // children of xp, so listPLSC only covers that one payment system.
            XmlNodeList px = xp.SelectNodes("PLSC")!;
            TreeNodePLSC? nRet = null;
            TreeNodePLSC? nn = null;
            string tmpg = "";

            listPLSC.Clear();
            treeViewPLSC.Nodes.Clear();
            foreach (XmlNode plscNode in px)
            {
                if (plscNode.Attributes!["Value"] != null && plscNode.Attributes!["Value"]!.Value != null)
                {
                    try
                    {
                        listPLSC.Add(plscNode.Attributes!["Value"]!.Value!.Trim(), plscNode);
                    }
                    catch
                    {
                        tmpg = "tmp" + listPLSC.Count + "_" + plscNode.Attributes!["Value"]!.Value!.Trim();
                        
                        MessageBox.Show(this, "Элемент с кодом пластика '" + plscNode.Attributes!["Value"]!.Value!.Trim()
                             + "' уже существует.\r\nОн будет добавлен с кодом '"+tmpg+"'"
                            , "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        plscNode.Attributes!["Value"]!.Value = tmpg;
                        listPLSC.Add(tmpg, plscNode);
                    }
                }
            }

            foreach (string s in listPLSC.Keys)
            {
                nRet = new TreeNodePLSC();

                nRet.node = listPLSC[s];
                nRet.name = s;
                nRet.Text = nRet.name;
                treeViewPLSC.Nodes.Add(nRet);
                if (nRet.node == xnew) nn = nRet;
            }
                if (nn != null)
            {
                treeViewPLSC.SelectedNode = nn;
            }
            else
            {
                if (treeViewPLSC.Nodes.Count > 0)
                {
                    if (idx <= 0)
                    {
                        treeViewPLSC.SelectedNode = treeViewPLSC.Nodes[0];
                    }
                    else if (idx < treeViewPLSC.Nodes.Count)
                    {
                        treeViewPLSC.SelectedNode = treeViewPLSC.Nodes[idx];
                    }
                    else
                    {
                        treeViewPLSC.SelectedNode = treeViewPLSC.Nodes[treeViewPLSC.Nodes.Count - 1];
                    }
                }
                else
                {
                    treeViewPLSC.SelectedNode = null;
                    textBoxPLSC.Text = "";
                    // Unlike the payment-system list, an empty PLSC list also empties its grid, so
                    // the previous code's parameters do not stay on screen.
                    SetTablePLSC(tablePLSC!, null);
                }
            }
        }

        //Установка настроек колонок в "dataGridViewPS" and "dataGridViewPLSC"
        private void SetColumnsSettings(DataGridView grid)
        {
            DataGridViewColumn column;
            // EName and EValue exist only after the grid has generated its columns from the bound
            // table, which is why callers run this after setting DataSource.
            column = grid.Columns["EName"]!;
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            column.HeaderText = "Название";

            column = grid.Columns["EValue"]!;
            // The value column takes the remaining width and never shrinks below 30 pixels.
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.MinimumWidth = 30;
            column.HeaderText = "Значение";
        }

        private DataTable? MakeTable(string tableName, DataGridView grid)
        {
            DataColumn column;
            DataTable? table = null;
            try
            {
                //Создаем таблицу
                if (baseDataSet!.Tables.Contains(tableName))
                {
                    table = baseDataSet.Tables![tableName]!;
                }
                else
                {
                    table = new DataTable(tableName);
                    baseDataSet.Tables.Add(table);
                }
                // Grid columns are cleared so that columns generated for the previous binding are
                // gone before rebinding.
                grid.Columns.Clear();
                table.Columns.Clear();
                table.Rows.Clear();
                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "EName";
                table.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "EValue";
                table.Columns.Add(column);

                table.AcceptChanges();

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return table;
        }

        /// <summary>
        /// Fills the table with one row per leaf element child of nodeP, skipping PLSC children in
        /// any case, and stores nodeP under 'Node'. A null nodeP leaves the table empty.
        /// </summary>
        private void SetTablePS(DataTable table, XmlNode? nodeP)
        {
            try
            {
                // Old rows go first, and the source element is remembered in ExtendedProperties
                // under "Node".
                table.Rows.Clear();
                table.ExtendedProperties.Clear();
                table.ExtendedProperties.Add("Node", nodeP);
                if (nodeP != null)
                {
                    DataRow row;
                    foreach (XmlNode node in nodeP.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            // Upper-casing skips PLSC children in any letter case, "plsc"
                            // included; buttonAddPS_Click compares the name exactly instead.
                            if (node.Name.ToUpper() == "PLSC") continue;
                            // Elements with any element child are not shown; empty elements do
                            // show, with an empty value.
                            if (node.SelectSingleNode("*") != null) continue;
                            row = table.NewRow();
                            row["EName"] = node.Name;
                            row["EValue"] = node.InnerText.Trim();
                            table.Rows.Add(row);
                        }
                    }
                }
            }
            finally
            {
                // AcceptChanges marks the loaded rows Unchanged, so rows the user deletes stay in
                // the table as Deleted instead of vanishing; the Validating handlers skip them by
                // RowState. Rebinding runs in finally, so the grid is bound even if filling
                // failed.
                table.AcceptChanges();
                masterBindingSource.DataSource = baseDataSet;
                masterBindingSource.DataMember = "tablePS";
                dataGridViewPS.DataSource = masterBindingSource;
                SetColumnsSettings(dataGridViewPS);
            }

        }
        private void SetTablePLSC(DataTable table, XmlNode? nodeP)
        {
            try
            {
                table.Rows.Clear();
                table.ExtendedProperties.Clear();
                table.ExtendedProperties.Add("Node", nodeP);
                // bl turns true when a child has an element child of its own, so only leaf
                // elements become rows. Unlike SetTablePS, children named PLSC are not skipped
                // here.
                bool bl = false;
                if (nodeP != null)
                {
                    DataRow row;
                    foreach (XmlNode node in nodeP.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            bl = false;
                            foreach (XmlNode cnode in node.ChildNodes)
                            {
                                if (cnode.NodeType == XmlNodeType.Element) { bl = true; break; }
                            }
                            if (!bl)
                            {
                                row = table.NewRow();
                                row["EName"] = node.Name;
                                row["EValue"] = node.InnerText.Trim();
                                table.Rows.Add(row);
                            }
                        }
                    }

                }
            }
            finally
            {
                table.AcceptChanges();
                detailBindingSource.DataSource = baseDataSet;
                detailBindingSource.DataMember = "tablePLSC";
                dataGridViewPLSC.DataSource = detailBindingSource;
                SetColumnsSettings(dataGridViewPLSC);
            }
        }

        private void treeViewPS_AfterSelect(object sender, TreeViewEventArgs e)
        {
            textBoxPS.Text = "";
            if (treeViewPS.SelectedNode == null)
            {
                SetTablePS(tablePS!, null);
                return;
            }
            // The PLSC list is filled first, which selects its first code and fills the PLSC grid;
            // then the payment-system grid and the text box are filled.
            TreeNodePS? nn = treeViewPS.SelectedNode as TreeNodePS;
            XmlNode xnodePS = nn!.node!;
            //Выводим список PLSC
            SetListBoxPLSCData(xnodePS, null, 0);

            //Выводим "PaymentSystem"
            SetTablePS(tablePS!, xnodePS);
            if (xnodePS.Attributes!["Value"] != null && xnodePS.Attributes!["Value"]!.Value != null)
            {
                textBoxPS.Text = xnodePS.Attributes!["Value"]!.Value!.Trim();
            }
        }

        private void treeViewPLSC_AfterSelect(object sender, TreeViewEventArgs e)
        {
            textBoxPLSC.Text = "";
            if (treeViewPLSC.SelectedNode == null)
            {
                SetTablePLSC(tablePLSC!, null);
                return;
            }
            TreeNodePLSC? nn = treeViewPLSC.SelectedNode as TreeNodePLSC;
            XmlNode xnode = nn!.node!;

            //Выводим "PLSC"
            SetTablePLSC(tablePLSC!, xnode);
            if (xnode.Attributes!["Value"] != null && xnode.Attributes!["Value"]!.Value != null)
            {
                textBoxPLSC.Text = xnode.Attributes!["Value"]!.Value!.Trim();
            }
        }

        private void buttonAddPLSC_Click(object sender, EventArgs e)
        {
            TreeNodePS? nPS = null;
            // A selected payment system is required; the selected code, if any, serves as the
            // template.
            if (treeViewPS.SelectedNode == null || ((nPS = treeViewPS.SelectedNode as TreeNodePS) == null))
            {
                MessageBox.Show(this, "Не выбрана платежная система.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            TreeNodePLSC? nPLSC = null;
            if (treeViewPLSC.SelectedNode != null)
            {
                nPLSC = treeViewPLSC.SelectedNode as TreeNodePLSC;
            }

            try
            {
                AddPLSC(nPS!, nPLSC);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AddPLSC(TreeNodePS nPS, TreeNodePLSC? nPLSC)
        {
            //Добавляем PLSC
            string value = "";
            // The new code is "PLSC" plus the current count, for example "PLSC2" when two codes
            // are listed. If that code already exists, the new element is last in document order,
            // so the rebuild renames it to a tmp code.
            value = "PLSC" + listPLSC.Count;
            textBoxPLSC.Text = value;
            XmlNode xnode = null;

            //Копируем текущий PLSC
            if (nPLSC != null && nPLSC.node != null)
            {
                // With a selected code, its whole subtree is copied, attributes and nested
                // elements included, and only Value is overwritten. Otherwise an empty PLSC with
                // just a Value attribute is created.
                xnode = docExternal.ImportNode(nPLSC.node, true);
            }
            else
            {
                xnode = docExternal.CreateElement("PLSC");
                xnode.Attributes.Append(docExternal.CreateAttribute("Value"));
            }

            xnode.Attributes["Value"]!.Value = value;
            // The new element goes under the selected payment system, and the rebuilt list selects
            // it through the reference match.
            nPS.node!.AppendChild(xnode);

            //Выводим список PLSC
            SetListBoxPLSCData(nPS.node, xnode, 0);
        }

        private void treeViewPLSC_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
        }

        private void textBoxPLSC_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs when focus leaves textBoxPLSC and renames the selected code to the box's trimmed
        /// text.
        /// </summary>
        private void textBoxPLSC_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = false;
            // There is nothing to rename without a selected code.
            if (treeViewPLSC.SelectedNode == null) return;
            try
            {
                TreeNodePLSC? nOld = null;
                if (treeViewPLSC.SelectedNode == null || ((nOld = treeViewPLSC.SelectedNode as TreeNodePLSC) == null))
                {
                    throw new System.Exception("Не выбран код пластика.");
                }
                string tmp;
                if (textBoxPLSC.Text.Trim().Length <= 0)
                {
                    throw new System.Exception("Не задан код пластика.");
                }
                tmp = textBoxPLSC.Text.Trim();
                // Unchanged text passes without touching the map. An empty text or a code already
                // in listPLSC cancels, which keeps focus in the box.
                if (nOld.Text == tmp) return;
                if (listPLSC.ContainsKey(tmp))
                {
                    throw new System.Exception("Элемент с кодом пластика '" + tmp + "' уже существует.");
                }
                // The map key, the XML attribute and the tree text change together. The tree is
                // not re-sorted, so the renamed node keeps its position until the list is rebuilt.
                listPLSC.Remove(nOld!.Text);
                listPLSC.Add(tmp, nOld.node!);
                nOld.node!.Attributes!["Value"]!.Value = tmp;
                nOld.Text = tmp;
                e.Cancel = false;
            }
            catch (System.Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void dataGridViewPLSC_Leave(object sender, EventArgs e)
        {
        }

        private void dataGridViewPLSC_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (treeViewPLSC.SelectedNode == null)
                {
                    e.Cancel = false;
                    return;
                }
                TreeNodePLSC? nOld = null;
                if (treeViewPLSC.SelectedNode == null || ((nOld = treeViewPLSC.SelectedNode as TreeNodePLSC) == null))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "Не выбран код пластика.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string code = nOld.Text;

                //Получаем новый узел
                XmlNode nnew = nOld.node!.OwnerDocument!.ImportNode(nOld.node!, false);
                XmlNode? nEl = null;
                var dict = new Dictionary<string, string>();
                string el = "";
                string val = "";
                //Переносим в новый узел
                foreach (DataRow row in tablePLSC!.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    if (row[0] is System.DBNull)
                    {
                        throw new System.Exception("Не задано название параметра для кода пластика '"
                            + code + "'");
                    }
                    // Both cells must be non-empty after trimming. A leaf that loaded empty, such
                    // as <X/>, therefore blocks leaving the grid until it gets a value.
                    el = ((string)row[0]).Trim();
                    if (el.Length <= 0)
                    {
                        throw new System.Exception("Не задано название параметра для кода пластика '"
                            + code + "'");

                    }
                    if (row[1] is System.DBNull)
                    {
                        throw new System.Exception("Не задано значение параметра '"
                            + el + "' для кода пластика '"+ code + "'");
                    }
                   val = ((string)row[1]).Trim();
                    if (val.Length <= 0)
                    {
                        throw new System.Exception("Не задано значение параметра '"
                            + el + "' для кода пластика '"
                            + code + "'");
                    }
                    try
                    {
                        // The dictionary only detects repeated names; for example, two rows named
                        // "Color" throw on the second.
                        dict.Add(el, val);
                    }
                    catch
                    {
                        throw new System.Exception("Название параметра '"
                            + el + "' для кода пластика '"
                            + code + "' уже существует.");
                    }
                    // CreateElement throws on a name that is not a valid XML name. That also lands
                    // in the catch, which shows the message and cancels.
                    nEl = nOld.node!.OwnerDocument!.CreateElement(el);
                    nEl.InnerText = val;
                    nnew.AppendChild(nEl);
                }
                // Children with element children of their own are not in the grid; they are kept.
                foreach (XmlNode cnode in nOld.node!.ChildNodes)
                {
                    // Kept subtrees are deep-cloned after the grid's leaves, so in the new element
                    // the leaves come first. Text and comment children are dropped.
                    if (cnode.NodeType == XmlNodeType.Element && cnode.SelectSingleNode("*") != null)
                        nnew.AppendChild(cnode.CloneNode(true));
                }
                //Заменяем узлы
                nOld.node!.ParentNode!.ReplaceChild(nnew, nOld.node);
                // The tree node and the map must point at the new element, because the old one is
                // no longer in the document.
                nOld.node = nnew;
                listPLSC[code] = nnew;
                e.Cancel = false;
            }
            catch (System.Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonAddPS_Click(object sender, EventArgs e)
        {
            try
            {
                //Добавляем новую платежную систему
                XmlNode nPSnew = docExternal.CreateElement("PaymentSystem");
                // The new system gets Value "PS" plus the count, for example "PS3" with three
                // listed. A clash is renamed by SetListBoxPSData, because the new element is last
                // in document order.
                nPSnew.Attributes.Append(docExternal.CreateAttribute("Value"));
                nPSnew.Attributes["Value"]!.Value = "PS" + listPS.Count;
                docExternal.DocumentElement!.AppendChild(nPSnew);

                TreeNodePS? nPS = null;
                if (treeViewPS.SelectedNode != null)
                {
                    if ((nPS = treeViewPS.SelectedNode as TreeNodePS) != null)
                    {
                        // Non-PLSC elements of the selected system, nested ones included, are
                        // deep-copied, so the new system starts with the same parameters but
                        // without codes.
                        foreach (XmlNode nodeOld in nPS.node!.ChildNodes)
                        {
                            if (nodeOld.NodeType == XmlNodeType.Element)
                            {
                                if (nodeOld.Name == "PLSC") continue;
                                nPSnew.AppendChild(nPSnew.OwnerDocument!.ImportNode(nodeOld, true));
                            }
                        }
                    }
                }

                // Passing nPSnew selects the new entry, which reloads its PLSC list; that list is
                // empty because no PLSC was copied.
                SetListBoxPSData(docExternal.DocumentElement!, nPSnew, 0);

            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void dataGridViewPS_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (treeViewPS.SelectedNode == null)
                {
                    e.Cancel = false;
                    return;
                }
                TreeNodePS? nOld = null;
                if (treeViewPS.SelectedNode == null || ((nOld = treeViewPS.SelectedNode as TreeNodePS) == null))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "Не выбрана платежная система.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string code = nOld.Text;

                //Получаем новый узел
                XmlNode nnew = nOld.node!.OwnerDocument!.CreateElement("Tmp");
                XmlNode? nEl = null;
                var dict = new Dictionary<string, string>();
                string el="";
                string val = "";
                //Переносим в новый узел
                foreach (DataRow row in tablePS!.Rows)
                {
                    if(row.RowState == DataRowState.Deleted) continue; 
                    if (row[0] is System.DBNull)
                    {
                        throw new System.Exception("Не задано название параметра для платежной системы '" + code+"'");
                    }
                    el = ((string)row[0]).Trim();
                    if (el.Length <=0)
                    {
                        throw new System.Exception("Не задано название параметра для платежной системы '" + code + "'");
                    }
                    if (row[1] is System.DBNull)
                    {
                        throw new System.Exception("Не задано значение параметра '" 
                            + el + "' для платежной системы '" + code + "'");
                    }
                    val = ((string)row[1]).Trim();
                    if (val.Length <= 0)
                    {
                        throw new System.Exception("Не задано значение параметра '"
                            + el + "' для платежной системы '"
                            + code + "'");
                    }
                    try
                    {
                        dict.Add(el, val);
                    }
                    catch 
                    {
                        throw new System.Exception("Название параметра '"
                            + el + "' для платежной системы '"
                            + code + "' уже существует.");
                    }
                    nEl = nOld.node!.OwnerDocument!.CreateElement(el);
                    nEl.InnerText = val;
                    nnew.AppendChild(nEl);
                }

                //Заменяем узлы - удаляем все кроме PLSC
                for (int ix = 0; ix < nOld.node!.ChildNodes.Count; ix++)
                {
                    // Every child whose name is not PLSC is removed, text nodes included, except
                    // those with element children, which the grid does not show. ix-- makes up
                    // for the shift after each removal.
                    if (nOld.node!.ChildNodes[ix].Name != "PLSC" && nOld.node!.ChildNodes[ix].SelectSingleNode("*") == null)
                    {
                        nOld.node!.RemoveChild(nOld.node!.ChildNodes[ix]);
                        ix--;
                    }
                }
                // Each entry is inserted before the current first child, so the entries end up in
                // reverse enumeration order ahead of the PLSC and nested children; with A then B
                // enumerated, B comes first.
                foreach (string key in dict.Keys)
                {
                    nEl = nOld.node!.OwnerDocument!.CreateElement(key);
                    nEl.InnerText = dict[key];

                    // HasChildNodes is false only when every child was removed, in which case the
                    // entry is appended instead.
                    if (nOld.node!.HasChildNodes)
                    {
                        nOld.node!.InsertBefore(nEl, nOld.node!.ChildNodes[0]);
                    }
                    else
                    {
                        nOld.node.AppendChild(nEl);
                    }
                }
                e.Cancel = false;
            }
            catch (System.Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Renames the selected payment system under the same rules as textBoxPLSC_Validating. The
        /// PLSC children belong to the element, not the key, so they follow the rename.
        /// </summary>
        private void textBoxPS_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = false;
            if (treeViewPS.SelectedNode == null) return;
            try
            {
                TreeNodePS? nOld = null;
                if (treeViewPS.SelectedNode == null || ((nOld = treeViewPS.SelectedNode as TreeNodePS) == null))
                {
                    throw new System.Exception("Не выбрана платежная система.");
                }
                string tmp;
                if (textBoxPS.Text.Trim().Length <=0)
                {
                    throw new System.Exception("Не задана платежная система.");
                }
                tmp = textBoxPS.Text.Trim();
                if (nOld.Text == tmp) return;
                if (listPS.ContainsKey(tmp))
                {
                    throw new System.Exception("Элемент 'платежная система' с названием '" + tmp + "' уже существует.");
                }
                listPS.Remove(nOld!.Text);
                listPS.Add(tmp, nOld.node!);
                nOld.node!.Attributes!["Value"]!.Value = tmp;
                nOld.Text = tmp;
                e.Cancel = false;
            }
            catch (System.Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonDelPS_Click(object sender, EventArgs e)
        {
            try
            {
                if (treeViewPS.SelectedNode == null) return;
                TreeNodePS? nOld = null;
                if (treeViewPS.SelectedNode == null || ((nOld = treeViewPS.SelectedNode as TreeNodePS) == null))
                {
                    throw new System.Exception("Не выбрана платежная система.");
                }
                string s = nOld.Text;
                DialogResult ret = MessageBox.Show(this,
                    "Вы уверены, что хотите удалить платежную систему?",
                    "Подтверждение", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Only Yes deletes; No and Cancel both leave everything as it is.
                if (ret != DialogResult.Yes)
                {
                    return;
                }

                // The position is taken before removal so the rebuilt list selects a neighbour.
                // Deleting index 2 of 3 gives idx 2 with two nodes left, so the last node (index
                // 1) is selected; deleting index 0 selects the new first node. When no system
                // remains, the text box is cleared.
                int ix = nOld.Index;
                // The PaymentSystem element goes with all of its PLSC children.
                nOld.node!.ParentNode!.RemoveChild(nOld.node);
                SetListBoxPSData(docExternal.DocumentElement!, null, ix);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonDelPLSC_Click(object sender, EventArgs e)
        {
            try
            {
                if (treeViewPLSC.SelectedNode == null) return;
                TreeNodePLSC? nOld = null;
                if (treeViewPLSC.SelectedNode == null || ((nOld = treeViewPLSC.SelectedNode as TreeNodePLSC) == null))
                {
                    throw new System.Exception("Не выбран код пластика.");
                }
                string s = nOld.Text;
                DialogResult ret = MessageBox.Show(this,
                    "Вы уверены, что хотите удалить код пластика?",
                    "Подтверждение", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (ret != DialogResult.Yes)
                {
                    return;
                }

                int ix = nOld.Index;
                // The parent is captured before removal because the removed element no longer has
                // one; the list is then rebuilt from that parent.
                XmlNode pnode = nOld.node!.ParentNode!;
                pnode.RemoveChild(nOld.node);
                SetListBoxPLSCData(pnode, null, ix);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
