using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Drawing;
using ServiceInterfaces;
using LorroDex;

namespace DP_TXTXMLConverter
{
    //Парсер входных данных
    public class TXTParser
    {
        //Событие вывода строки в окно результата
        private EventSetLog eSetLog = null;
        //Список объектов конвертации
        private Dictionary<string, TXTConvert> listConverters
            = new Dictionary<string, TXTConvert>();

        //Список выходных файлов и их данных
        //Имя выходного файла - данные
        private Dictionary<string, XmlFileData> listDocs
            = new Dictionary<string, XmlFileData>();
        //Список исрочников - шаблонов
        //полный путь  - данные
        private Dictionary<string, XmlFileData> listSourceDocs
            = new Dictionary<string, XmlFileData>();

       	//Объект дополнительных действий
		private IAdditionalActions addActions;
        //Событие вывода строки в окно результата
        public event EventSetLog onSetLog {
            add { eSetLog += value; }
            remove { eSetLog -= value; }
        }
        /// <summary>
        ///Функция вывода строки в лог
        /// </summary>
        /// <param name="text">Текст сообщения</param>
        /// <param name="textError">Текст ошибки</param>
        /// <param name="color">Цвет строки</param>
        private void SetLog(string text, string textError, object color)
        {
            if (eSetLog != null)
                eSetLog(text, textError, color);
        }

        /// <summary>
        /// Функция инициализации
        /// </summary>
        /// <param name="addActions">Объект дополнительной обработки</param>
        public void Init(IAdditionalActions addActions)
        {
            this.addActions = addActions;
        }

        /// <summary>
        /// Функция задания выходных результатов обработки
        /// </summary>
        public void InitResult()
        {
            // Clears the output documents gathered so far; must run before a union run starts.
            listDocs.Clear();
            listSourceDocs.Clear();
        }
        /// <summary>
        /// Функция записи выходных результатов обработки
        /// </summary>
        /// <param name="bXmlRemoveEmpty">Признак удаления пустых записей в выходных XML-файлах</param>
        public void SetResult(bool bXmlRemoveEmpty)
        {
            XmlNodeList nl = null; 

            //Цикл по выходным файлам
            foreach (XmlFileData iDocD in listDocs.Values) {
                // Elements matched by xpathParent that have no children are removed before saving.
                if (bXmlRemoveEmpty) {
                    nl = iDocD.doc.DocumentElement.SelectNodes(iDocD.xpathParent, iDocD.nsmgr);
                    foreach (XmlNode nD in nl.Cast<XmlNode>().ToList()) {
                        if (!nD.HasChildNodes)
                            nD.ParentNode.RemoveChild(nD); 
                    }
                }
                iDocD.doc.Save(iDocD.fileName);
                SetLog("Файл '" + iDocD.fileName + "' записан.", "", Color.Green);
			}
            // Both lists are emptied afterwards, so a second call writes nothing.
            listDocs.Clear();
            listSourceDocs.Clear();
        }

        /// <summary>
        /// Функция обработки входного файла
        /// </summary>
        /// <param name="nameFile">Полное имя входного файла</param>
        /// <param name="srReader">Поток ввода</param>
        /// <param name="listFormats">Список форматов обработки</param>
        /// <param name="listCD">Список параметров</param>
        /// <param name="listParameters">Список глобальных параметров</param>
        public void ParseFile(
            //Полное имя входного файла
            string nameFile,
            //Поток ввода
            StreamReader srReader,
            //Список форматов обработки
            List<TXTFormat> listFormats,
            //Список параметров
            Dictionary<string, string> listCD,
            //Список глобальных параметров
            Dictionary<string, object> listParameters)
        {
            //строка входного файла
            string line = "";
            //Исчиляем строки
            int iCountLine = 0;
            //Исчисляем обработанные записи
            int iCountRecord = 0;
            //Признак объединения выходных файлов
            bool bUnV = true;
            if (listCD.ContainsKey("UnionInputFiles")
                && listCD["UnionInputFiles"].ToUpper() == "FALSE")
                bUnV = false;

            try {
                //Чистим список конвертеров
                listConverters.Clear();

                // In separate-file mode each input file starts with fresh output documents and
                // templates.
                if (!bUnV) {
                    listDocs.Clear();
                    listSourceDocs.Clear();
                }
				//Если шаблоны уже есть, заполняем их списком
                if (listParameters.ContainsKey("SourceXmlFiles")
                    && listParameters["SourceXmlFiles"] is Dictionary<string, XmlFileData>) {

                    // Templates passed in by the caller are indexed by file name and reused
                    // instead of being loaded again.
                    Dictionary<string, XmlFileData> sl = 
                        (Dictionary<string, XmlFileData>)listParameters["SourceXmlFiles"];
                    //Цикл по списку шаблонов
                    foreach (XmlFileData iDocD in sl.Values) {
                        listSourceDocs[iDocD.fileName] = iDocD;
                    }
                }
                //Список входных шаблонов
                List<string> listSXP = new List<string>();
                if (listParameters.ContainsKey("SourceXmlPaths")) {
                    listSXP = (List<string>)listParameters["SourceXmlPaths"];
                }
                //Признак удаления пустых записей в выходных XML-файлах
                bool bXmlRemoveEmpty = true;
                if (listCD.ContainsKey("XmlRemoveEmpty")
                    && listCD["XmlRemoveEmpty"].ToUpper() == "FALSE") {
                    bXmlRemoveEmpty = false;
                }

                TXTConvert iConv = null;
                //вспомогательный объект для задания параметров для конвертеров
                object objOutInf = null;
                XmlFileData iDocSource = null;
                XmlFileData iDocResult = null;

                // Lines are trimmed first, so leading and trailing spaces never reach format
                // matching. A blank line still has to match some format.
                while (srReader.Peek() > -1) {
                    line = srReader.ReadLine().Trim();
                    SetLog("Карта №" + (++iCountLine), "", null);

                    // The first format that returns a converter wins, so the order of formats in
                    // the settings decides any overlap. Converters are cached in listConverters
                    // for this file only.
                    foreach (TXTFormat iFormat in listFormats) {
                        try {
                            iFormat.onSetLog -= SetLog;
                            iFormat.onSetLog += SetLog;

                            if ((iConv = iFormat.GetConverter(line, listCD, addActions,
                                listConverters, out objOutInf)) != null)
                                break;
                        } finally {
                            iFormat.onSetLog -= SetLog;
                        }
                    }
                    // Any line that matches no format aborts the whole file.
                    if (iConv == null)
                        throw new Exception("Не найдено описание формата");

                    try {
                        iConv.onSetLog -= SetLog;
                        iConv.onSetLog += SetLog;
                        iConv.SetAddSettings(listSXP);
                        iDocSource = iConv.GetDocSource(
                            nameFile,
                            objOutInf,
                            listSourceDocs,
                            listSXP);

                        //Получаем выходной XML-файл
                        iDocResult = iConv.GetNameFileOut(
                            nameFile,
                            objOutInf,
                            listDocs, iDocSource);

                        // The header is applied before the record, for every line.
                        iConv.ParseHeader(iDocResult, iDocSource, objOutInf);
                        iConv.ParseRecord(iDocResult, iDocSource, objOutInf);
                        ++iCountRecord;
                    } finally {
                        iConv.onSetLog -= SetLog;
                    }
                }

                SetLog("Добавлено " + iCountRecord + " записей.", "", null);
                //Если нет общего выходного файла, то записываем все локальные документы
				if (!bUnV) {
                    XmlNodeList nl = null;
                    //Цикл по выходным файлам
                    foreach (XmlFileData iDocD in listDocs.Values) {
                        if (bXmlRemoveEmpty) {
                            nl = iDocD.doc.DocumentElement.SelectNodes(iDocD.xpathParent, iDocD.nsmgr);
                            foreach (XmlNode nD in nl.Cast<XmlNode>().ToList()) {
                                if (!nD.HasChildNodes)
                                    nD.ParentNode.RemoveChild(nD);
                            }
                        }
                        iDocD.doc.Save(iDocD.fileName);
                        SetLog("Файл '" + iDocD.fileName + "' записан.", "", Color.Green);
					}
				}
            } catch (Exception ff) {
                throw ff;
            } finally {
                // Closing here also closes the caller's reader.
                if (srReader != null)
                    srReader.Close();
                srReader = null;
            }
        }

        protected void ParseRecord(string line, List<TXTFormat> listFormats, Dictionary<string, string> listCD) {
        }
    }
}
