/*
 * Edits module settings taken from an XML host document and shows a separate external XML file as
 * a browsable tree. SetSettings copies or builds a <Settings> block in docSettings and picks its
 * first Format, then switches to the external tab. Switching to that tab loads the file named in
 * Format's ExternalFile/File into docExternal. SetTitles and the two SetTreeExternalData overloads
 * turn that file into treeViewEX. Selecting in treeViewEX fills treeViewT, and selecting in
 * treeViewT fills the grid through tableT and shows the node's path in labelEl.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace LorroDex
{
    public partial class UserControlES : UserControl
    {
        /// <summary>
        /// Working copy that SetSettings rebuilds on every call; parentSet points inside it, so
        /// edits made through parentSet never touch docIni.
        /// </summary>
        XmlDocument docSettings = new XmlDocument(); //настройки (конфиг)
        XmlDocument docIni      = null; // настройки ДОМа

        /// <summary>
        /// Node handed to SetSettings; its "Settings" child is the source that gets copied into
        /// docSettings.
        /// </summary>
        XmlNode parentNode = null;   // настройки из дома (ИЛИ из конфига)
        XmlNode parentSet  = null;   // <Program_Settings>
        XmlNode parentSetIni = null; // <Settings>  из Дома

        /// <summary>
        /// First ProcessingFormats/Format under parentSet, or null when there is none;
        /// SetExternalData reads ExternalFile/File from it.
        /// </summary>
        XmlNode parentFormat = null;       // <ProcessingFormats/Format>

        public UserControlES()
        {
            InitializeComponent();
        }
        private void UserControlES_Load(object sender, EventArgs e)
        {
            try
            {
                // The designer sets placeholder text here; it is cleared until a tree selection
                // produces a real path.
                labelEl.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void tabControlES_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Only the external tab has work to do; any exception from SetExternalData, such
                // as a blank ExternalFile/File, ends up in the message box below.
                if (this.tabControlES.SelectedTab == this.tabPageV) // внешний формат
                {
                    SetExternalData(this.parentFormat);
                }
            }
            catch (Exception q) { MessageBox.Show(this, q.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Throws when doc, its root or parentNode is missing. Otherwise it rebuilds docSettings
        /// from scratch, so calling it again drops any earlier state.
        /// </summary>
        public void SetSettings(XmlDocument doc, XmlNode parentNode)
        {
            if (doc == null || doc.DocumentElement == null)
                throw new Exception("Не найдено описание модуля");

            if(parentNode == null)
                throw new Exception("Не найдено описание модуля");

            docIni = doc;
            this.parentNode = parentNode;

            // Resets docSettings to an empty MetaData root before the copy or skeleton is
            // appended, so every call starts from an empty root.
            docSettings.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>"); // изначально конфиг пустой
            parentSetIni = null;
            parentFormat = null;
            parentSet = parentNode.SelectSingleNode("Settings");
            if(parentSet != null) // 1. Найдено описание КОНФИГА
            {
                // parentSetIni keeps the node in the host document, and parentSet becomes its deep
                // copy owned by docSettings. ImportNode is needed because AppendChild rejects
                // nodes that belong to another document.
                parentSetIni = parentSet; // будем перемещать в окно
                parentSet = docSettings.ImportNode(parentSetIni, true);
                // и добавляем в конечную часть
                docSettings.DocumentElement.AppendChild(parentSet);
            }
            // иначе 2. Не найдено описание КОНФИГА создадим его
            else
            {
                // AddSettings assigns parentSet itself, so parentSet is never null at the
                // SelectNodes call below.
                AddSettings();
            }

            // In a freshly built skeleton this finds the one Format added by AddProcessingFormat.
            // That Format's File is empty, so opening the external tab afterwards shows the "not
            // set" error.
            XmlNodeList list_Format = parentSet.SelectNodes("ProcessingFormats/Format");

            if(list_Format.Count > 0)
            {
                parentFormat = list_Format[0]; // первый формат // <ProcessingFormats/Format>
                               
            }

            // Selecting the external tab raises SelectedIndexChanged when the tab actually
            // changes, and that handler loads the external data for parentFormat.
            this.tabControlES.SelectedTab = this.tabPageV;
        }

        public void CheckSettings()
        {
        }

        public void GetSettings()
        {
        }
        #region Настройки (конфиг_
        /// <summary>
        /// Добавление настроек
        /// </summary>
        private void AddSettings()
        {
            // блок параметров
            XmlDocument docWork = new XmlDocument();
            // The four empty sections form the skeleton. The helpers below find ProcessingFormats
            // and WorkingDirectories by name, so renaming them here makes those helpers throw.
            docWork.LoadXml("<Settings><WorkingDirectories></WorkingDirectories><PathSettings></PathSettings><PathOut></PathOut><ProcessingFormats></ProcessingFormats></Settings>");
            // parentSet must be assigned before the two calls below, because both import through
            // parentSet.OwnerDocument and search under parentSet.
            parentSet = docSettings.ImportNode(docWork.DocumentElement, true);
            docSettings.DocumentElement.AppendChild(parentSet);

            AddProcessingFormat(); // формат обработки
            AddWorkingDirectory(); // рабочий каталог
        }

        /// <summary>
        /// Добавляет формат обработки
        /// </summary>
        private void AddProcessingFormat()
        {
            XmlDocument docWork = new XmlDocument();
            // Template for a Format element: empty Namespaces and FindData sections, plus an
            // ExternalFile holding empty File and SettingsPath elements.
            docWork.LoadXml("  <Format>   <Namespaces>   </Namespaces>   <FindData>   </FindData>   <ExternalFile>       <File/>       <SettingsPath/>   </ExternalFile>  </Format>");
            XmlNode qNode = this.parentSet.OwnerDocument.ImportNode(docWork.DocumentElement, true);

            XmlNode section = this.parentSet.SelectSingleNode("ProcessingFormats");
            if(section == null)
            {
                // Only reachable when parentSet lacks the section, because the AddSettings
                // skeleton always contains it.
                throw  new Exception("Не найден элемент 'ProcessingFormats'");
            }
            section.AppendChild(qNode);

            // NAMESPACES
            section = qNode.SelectSingleNode("Namespaces");
            if (section == null)
            {
                throw new Exception("Не найден элемент 'Namespaces'");
            }
            // Each new Format gets one default namespace entry.
            AddNamespace(section);
        }

        private void AddNamespace(XmlNode np)
        {
            XmlDocument docWork = new XmlDocument();
            // Fixed namespace entry with the prefix "gp", imported into docSettings and appended
            // to the given Namespaces node.
            docWork.LoadXml("       <Namespace>           <Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri>           <Prefix>gp</Prefix>       </Namespace>");
            XmlNode qNode = this.parentSet.OwnerDocument.ImportNode(docWork.DocumentElement, true);
            np.AppendChild(qNode);
        }

        private void AddWorkingDirectory()
        {
            XmlDocument docWork = new XmlDocument();
            // Adds one Dir entry whose Path holds only whitespace.
            docWork.LoadXml("  <Dir>   <Path>   </Path>  </Dir>");
            XmlNode qNode = this.parentSet.OwnerDocument.ImportNode(docWork.DocumentElement, true);
            XmlNode section = this.parentSet.SelectSingleNode("WorkingDirectories");
            if (section == null)
            {
                throw new Exception("Не найден элемент 'WorkingDirectories'");
            }
            section.AppendChild(qNode);
        }
        #endregion

        #region External 
        string curFileName = "";
        string curFullFileName = "";
        /// <summary>
        /// Получение сведений по внешним настройкам
        /// </summary>
        /// <param name="fName"></param>
        private void GetExternalDoc(string fName)
        {
            // Stores the bare name and the full path. A relative name is resolved against the
            // folder of the executing assembly, so "ext.xml" becomes "<assembly folder>\ext.xml".
            curFileName = Path.GetFileName(fName);
            curFullFileName = fName;
            if(!Path.IsPathRooted(curFullFileName))
            {
                curFullFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" +  curFullFileName;
            }
            if (!File.Exists(curFullFileName))
            {
                // A missing file is not an error: the user is told a new one will be made, and
                // docExternal gets an empty MetaData root instead.
                MessageBox.Show(this, "Файл '" + curFullFileName + "' не найден.\r\nБудет создан новый.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.docExternal.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
                return;
            }
            try
            {
                // With a null resolver, Load does not fetch external DTDs or entities named in the
                // file.
                this.docExternal.XmlResolver = null;
                this.docExternal.Load(curFullFileName);
            }
            catch (Exception ee)
            {
                // Any load failure falls back to the same empty MetaData root, so callers always
                // get a document with a root element.
                MessageBox.Show(this, "Ошибка загрузки файла '" + curFullFileName + "' :\r\n" + ee.Message + "\r\nБудет создан новый.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.docExternal.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><MetaData></MetaData>");
                return;
            }            
        }

        /// <summary>
        /// Установка сведений по внешнему описанию
        /// </summary>
        /// <param name="xp"></param>
        private void SetExternalData(XmlNode xp)
        {
            // A null Format, for example when parentSet has no ProcessingFormats/Format, leaves
            // the tab as it was.
            if (xp == null)
                return;

            // 1. Определились с файлом
            XmlNode x0 = xp.SelectSingleNode("ExternalFile/File");
            if (x0 == null || x0.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан 'ExternalFile/File'");

            GetExternalDoc(x0.InnerText.Trim());

            // Builds the tree before the grid table exists. The grid fills only when a treeViewT
            // node is selected later, and by then tableT is set.
            SetTreeV(); // Структура
            

            // A new DataSet on each load, so MakeTable always takes its create branch here and the
            // old table and bindings are replaced.
            this.baseDataSet = new DataSet(this.Name);
            this.tableT = MakeTable("tableT", this.dataGridViewT);
        }
        XmlDocument docExternal = new XmlDocument();
        /// <summary>
        /// Maps each element name carrying a non-blank Value attribute to its display title.
        /// SetTableT also uses it to tell structural children from plain value children.
        /// </summary>
        Dictionary<string, string> listTitles = new Dictionary<string, string>();
        /// <summary>
        /// Структура внешних настроек 
        /// </summary>
        private void SetTreeV()
        {
            this.treeViewEX.BeginUpdate();
            try
            {
                this.treeViewEX.Nodes.Clear();
                this.listTitles.Clear();

                // Titles must be collected first, because SetTreeExternalData looks up every group
                // name in listTitles.
                SetTitles(this.docExternal.DocumentElement);

                SetTreeExternalData(this.docExternal.DocumentElement, null);
                this.treeViewEX.ExpandAll();
            }
            finally
            {
                this.treeViewEX.EndUpdate();
            }
        }
        /// <summary>
        /// Adds one group node per distinct element name among xp's Value-bearing children, in
        /// order of first appearance, with a null Tag; the three-argument overload then adds the
        /// elements themselves. For &lt;Bank Value="A"/&gt;&lt;Bank Value="B"/&gt;, one group
        /// "Bank" is added holding nodes "A" and "B".
        /// </summary>
        private void SetTreeExternalData(XmlNode xp, TreeNode tp)
        {
            TreeNode qp = null;
            List<string> listNames = new List<string>();
            foreach (XmlNode child in xp.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                // Elements without a non-blank Value attribute are left out of the tree, along
                // with everything below them.
                if (child.Attributes["Value"] == null || child.Attributes["Value"].Value == null || child.Attributes["Value"].Value.Trim().Length <= 0)
                    continue;
                
                if (listNames.Contains(child.Name))
                    continue;
                listNames.Add(child.Name);                
            }
            TreeNodeCollection qNodes = tp == null ? this.treeViewEX.Nodes : tp.Nodes; 
            foreach (string q in listNames)
            {
                // The lookup cannot miss, because SetTitles walked the same Value-bearing elements
                // and added every one of their names.
                qp = new TreeNode(this.listTitles[q]);
                qNodes.Add(qp);
                SetTreeExternalData(xp, qp, q);
            }
        }
        /// <summary>
        /// Walks every Value-bearing element recursively and registers its name. The first
        /// non-empty Title attribute found replaces the name, and later Titles are ignored because
        /// the name-equals-title check then fails. For &lt;Bank Value="A"/&gt;&lt;Bank Value="B"
        /// Title="Banks"/&gt; the entry "Bank" becomes "Banks".
        /// </summary>
        private void SetTitles(XmlNode xp)
        {
            foreach (XmlNode child in xp.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                if (child.Attributes["Value"] == null || child.Attributes["Value"].Value == null || child.Attributes["Value"].Value.Trim().Length <= 0)
                    continue;

                if(!this.listTitles.ContainsKey(child.Name))
                    this.listTitles.Add(child.Name, child.Name);

                if (child.Attributes["Title"] != null && child.Attributes["Title"].Value != null && child.Attributes["Title"].Value.Length > 0
                    && this.listTitles[child.Name] == child.Name)
                    this.listTitles[child.Name] = child.Attributes["Title"].Value;

                // Recursion happens only under elements that passed the Value check, matching what
                // SetTreeExternalData walks.
                SetTitles(child);                
            }
        }
        /// <summary>
        /// Adds each child of xp named title that has a non-blank Value. The node text is the
        /// trimmed Value and the Tag is the element, and recursion builds that element's own groups
        /// under it. Tree levels therefore alternate: group nodes with a null Tag, then element
        /// nodes tagged with their XmlNode.
        /// </summary>
        private void SetTreeExternalData(XmlNode xp, TreeNode tnp, string title)
        {
            TreeNode qp = null;
            foreach (XmlNode child in xp.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                if (child.Name != title)
                    continue;
                if (child.Attributes["Value"] == null || child.Attributes["Value"].Value == null || child.Attributes["Value"].Value.Trim().Length <= 0)
                    continue;

                qp = new TreeNode(child.Attributes["Value"].Value.Trim());
                qp.Tag = child;
                tnp.Nodes.Add(qp);
                SetTreeExternalData(child, qp);
            }
        }
        #endregion

        #region Отработка внешних настроек
        /// <summary>
        /// установка сведений по колонкам
        /// </summary>
        /// <param name="grid">грид</param>
        private void SetColumnsSettings(DataGridView grid)
        {
            DataGridViewColumn column = null;

            column = grid.Columns["EName"];
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            column.HeaderText = "Название";

            column = grid.Columns["EValue"];
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill ;
            column.MinimumWidth = 30;
            column.HeaderText = "Значение";
        }
        DataSet baseDataSet = null;     // таблицы
        DataTable tableT = null;
        BindingSource masterBindingSource = new BindingSource();
        BindingSource detailBindingSource = new BindingSource();
        /// <summary>
        /// Сделать таблицу
        /// </summary>
        /// <param name="tableName">имя таблицы</param>
        /// <param name="grid">грид</param>
        /// <returns>таблица</returns>
        private DataTable MakeTable(String tableName, DataGridView grid)
        {
            DataColumn dc;
            DataTable customerTable = null;
            try
            {
                // Reuses a table of that name if the DataSet has one. Either way its columns and
                // rows are cleared and the two string columns are rebuilt, so the schema is always
                // exactly EName and EValue.
                if (this.baseDataSet.Tables.Contains(tableName))
                {
                    customerTable = this.baseDataSet.Tables[tableName];
                }
                else
                {
                    customerTable = new DataTable(tableName);
                    this.baseDataSet.Tables.Add(customerTable); // добавил в состав DataSet
                }
                // Grid columns are cleared as well, so the next binding in SetTableT generates
                // them again from the new schema.
                grid.Columns.Clear();
                customerTable.Columns.Clear();
                customerTable.Rows.Clear();

                dc = new DataColumn();
                dc.DataType = System.Type.GetType("System.String");
                dc.ColumnName = "EName";
                customerTable.Columns.Add(dc);
                // 
                dc = new DataColumn();
                dc.DataType = System.Type.GetType("System.String");
                dc.ColumnName = "EValue";
                customerTable.Columns.Add(dc);

                // применить изменения
                customerTable.AcceptChanges();
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            return customerTable;
        }
        /// <summary>
        /// Установить данные в таблицу
        /// </summary>
        /// <param name="table">таблица</param>
        /// <param name="nodeP">родитель, дети которго будут отображены в таблице сведения по детям</param>
        private void SetTableT(DataTable table, XmlNode nodeP)
        {
            try
            {
                table.Rows.Clear();
                table.ExtendedProperties.Clear();

                // Records the displayed XmlNode on the table, even when it is null, so the rows
                // can be traced back to their source element.
                table.ExtendedProperties.Add("Node", nodeP);
                if (nodeP != null)
                {
                    DataRow newRow;
                    foreach (XmlNode child in nodeP.ChildNodes)
                    {
                        if (child.NodeType != XmlNodeType.Element)
                            continue;
                        // Skips any child whose name is a structural (Value-bearing) name anywhere
                        // in the file. For <Bank Value="A"><Code>12</Code><Branch
                        // Value="1"/></Bank> the grid gets the single row Code/12.
                        if (this.listTitles.ContainsKey(child.Name))
                            continue;
                        newRow = table.NewRow();
                        newRow["EName"] = child.Name;
                        newRow["EValue"] = child.InnerText.Trim();

                        table.Rows.Add(newRow); 
                    }
                }
              
            }
            finally
            {
                // применяем изменения
                table.AcceptChanges();
                // Rebinding runs in finally, so the grid and its column settings are refreshed
                // even when filling rows throws.
                this.masterBindingSource.DataSource = this.baseDataSet;
                this.masterBindingSource.DataMember = "tableT";
                this.dataGridViewT.DataSource = this.masterBindingSource;

                SetColumnsSettings(this.dataGridViewT);
            }
        }

        private void treeViewEX_AfterSelect(object sender, TreeViewEventArgs e)
        {
            TreeNode np = this.treeViewEX.SelectedNode;
            if (np == null)
                return;

            this.treeViewT.BeginUpdate();
            try
            {
                this.labelEl.Text = "";

                this.treeViewT.Nodes.Clear();
                XmlNode xp = null;
                TreeNode tp = null;
                // A group node fans out into one treeViewT entry per element child, each tagged
                // with its element. An element node is copied on its own.
                if (np.Tag == null) // корневая ветка T
                {
                    foreach(TreeNode child in np.Nodes)
                    {
                        if(child.Tag != null)
                        {
                            xp = (XmlNode)child.Tag;
                            tp = new TreeNode(child.Text);
                            tp.Tag = xp;
                            this.treeViewT.Nodes.Add(tp);
                        }
                    }
                }
                else
                {
                    xp = (XmlNode)np.Tag;
                    tp = new TreeNode(np.Text);
                    tp.Tag = xp;
                    this.treeViewT.Nodes.Add(tp);
                }
                if (this.treeViewT.Nodes.Count > 0)
                {
                    // Selecting the first entry raises treeViewT_AfterSelect, which fills the grid
                    // and the label; a group with no element children leaves treeViewT empty.
                    this.treeViewT.SelectedNode = this.treeViewT.Nodes[0];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.treeViewT.EndUpdate();
            }
        }

        private void treeViewT_AfterSelect(object sender, TreeViewEventArgs e)
        {
            try
            {
                this.textBoxT.Text = "";
                // With nothing selected the grid is emptied but stays bound.
                if(this.treeViewT.SelectedNode == null)
                {
                    SetTableT(this.tableT, null);
                    return;
                }
                XmlNode nTag = (XmlNode)this.treeViewT.SelectedNode.Tag;
                SetTableT(this.tableT, nTag);

                TreeNode np = this.treeViewEX.SelectedNode;
                if (np == null)
                    return;

                // Builds a slash path from the treeViewEX selection up to the root. Selecting
                // group "Bank" and then entry "A" gives "A", then "Bank/A". Selecting element "A"
                // directly gives the same result, because its name is not added twice.
                string sTag = "";
                if (this.treeViewT.SelectedNode.Text != np.Text)
                {
                    sTag += this.treeViewT.SelectedNode.Text;
                }
                for (TreeNode qp = np; qp != null; qp = qp.Parent)
                {
                    if(sTag.Length > 0)
                    {
                        sTag = "/" + sTag;
                    }
                    sTag = qp.Text + sTag;
                }
                this.labelEl.Text = sTag;
            }
            catch(Exception q)
            {
                MessageBox.Show(this, q.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
