/*
 * Runs named per-record actions for a card data conversion pipeline and returns each result as a
 * string. Run dispatches an action name to a private handler, and maps any exception to a return
 * code plus message. The handlers cover several jobs: finding and placing photo files, looking up
 * citizen data on a server or in text files, generating PINs through HSM service classes, building
 * transport-application data and counter-based names, and running the external CDP program after a
 * batch. The handlers share state through the FindFormat.listKV dictionary, which carries both
 * settings and results such as SNILS, COUNTER and TERRITORY, and through server clients cached in
 * ServerData.server. AfterProcess rewrites common files as .tmp copies while moving the originals
 * to .old, and its finally block then commits them with SetOK or rolls them back with SetError.
 * Progress and errors reach the host through the onEventSetText event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using DPHsmService;
using SCardLib;
using ServiceInterfaces;
using System.Globalization;
using LorroDex;


namespace ObleTor
{
    /// <summary>
    /// The only instance field is the event delegate, so all per-record state arrives in Run's
    /// arguments or lives in the shared InputConvert, FindFormat and ServerData objects the host
    /// passes in.
    /// </summary>
    public class Actions : IAdditionalActionsEvents, IAdditionalActions
    {

        /// <summary>
        /// Backing delegate for onEventSetText; SetText checks it for null, so raising text with no
        /// subscriber does nothing.
        /// </summary>
        private EventSetText _onEventSetText;
        /// <summary>
        /// The explicit add/remove accessors only combine handlers into _onEventSetText, which lets
        /// SetText test and invoke the delegate directly.
        /// </summary>
        public event EventSetText onEventSetText
        {
            add { _onEventSetText += value; }
            remove { _onEventSetText -= value; }
        }
        /// <summary>
        /// Every message goes out with a fixed first argument of 1. Progress lines use text with a
        /// colour, while Record_onEventSetStatus reports failures through textError with a null
        /// colour.
        /// </summary>
        public void SetText(string text, string textError, object color)
        {
            if (_onEventSetText != null)
            {
                _onEventSetText(1, text, textError, color);
            }
        }

        /// <summary>
        /// A plain holder of a request plus OAuth v2 request and response objects, with no
        /// behaviour of its own.
        /// </summary>
        public class ServerInfo
        {
            public SCardRequest req;
            public SCardOauthV2 auth;
            public SCardOauthV2Response authresp;
        }


        /// <summary>
        /// Выполнить операцию
        /// </summary>
        /// <param name="action">Имя операции</param>
        /// <param name="sdata">Данные операции</param>
        /// <param name="nodeData">Действие операции в файле DPService.xml</param>
        /// <param name="nodeSettings">Узлы настроек операции в файле Modules.xml</param>
        /// <param name="inputConvert"></param>
        /// <param name="fFormat"></param>
        /// <param name="data">Результат : если data != NULL, отсылается rsp</param>
        /// <param name="errMessage"></param>
        /// <returns>0 - выполнено успешно, 1 - выполнено неуспешно с отправкой пакета SetError, 2 - выполнено неуспешно с отправкой ошибки (действия продолжаются)</returns>
        public UInt32 Run(string action, string sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object data, out string errMessage)
        {
            // Out parameters must be set before any return, so the defaults come first. Because a
            // handler's out argument aliases data, any value a handler assigns before throwing is
            // still in data when Run returns 2. GetSNILS and GetSNILSText rely on this: they leave
            // three delimiters behind.
            data = null;
            errMessage = "";
            // ret stays 0 unless a branch sets it. The catch below turns 0 into 2, so an exception
            // from any handler yields 2, and an explicitly chosen 1 survives.
            UInt32 ret = 0;
            try
            {
                // Swipe processing short-circuits: EditSettings is declined at once, and in local
                // mode every action is answered here without reaching the main switch.
                if (inputConvert != null && (inputConvert is InputConvert))
                {
                    InputConvert ic = (InputConvert)inputConvert;
                    if (ic.procType == DPProcessingType.Swipe)
                    {
                        if (action == "EditSettings")
                        {
                            return 1; // операция не обработана
                        }

                        // TestActions compared case-insensitively with "FALSE" switches on local
                        // answers: file names are still built normally, the SNILS actions get a
                        // fixed record, and any other action gets a single space. Run returns 0
                        // without contacting any server or HSM.
                        if (ic.FindFormat != null && ic.FindFormat.listKV.ContainsKey("TestActions") == true && ic.FindFormat.listKV["TestActions"].ToUpper() == "FALSE")
                        {
                            // Preset so that actions falling through to default still return a
                            // non-null one-space placeholder instead of null.
                            data = " ";
                            switch (action)
                            {
                                case "EditSettings":
                                    ret = 1; // операция не обработана
                                    break;
                                case "FileNameIn":
                                    CreateFileNameIn(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                                    break;
                                case "FileNameRsp":
                                    CreateFileNameRsp(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                                    break;
                                case "GetSNILS":
                                    // A fixed record of four fields joined by ic.delimiter, with
                                    // the second field empty. It has the same shape as the SNILS,
                                    // OMS, CLID, CODEL string that GetSNILS returns, so downstream
                                    // parsing stays the same.
                                    data = "12345678901" + ic.delimiter + ic.delimiter + "580512345678901" + ic.delimiter + "0";
                                    break;
                                case "GetSNILSText":
                                    data = "12345678901" + ic.delimiter + ic.delimiter + "580512345678901" + ic.delimiter + "0";
                                    break;
                                default:
                                    data = " ";
                                    break;
                            }
                            return 0;
                        }
                    }
                }

                // Action names are exact, case-sensitive matches. An unknown name throws, and the
                // catch converts that into return code 2 with a message naming the action.
                switch (action)
                {
                    case "EditSettings":
                        // Outside swipe mode, EditSettings reports success with data left null.
                        ret = 0; // операция не обработана
                        break;

                    case "BEFOREPROCESS":
                        // BEFOREPROCESS re-enters Run once for each child Action node of nodeData,
                        // so its return code reflects the first failing nested action.
                        BeforeProcess(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "AFTERPROCESS":
                        AfterProcess(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "BEFOREOPENROOT":
                        CreateResponse(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "FileNameIn":
                        CreateFileNameIn(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "FileNameRsp":
                        CreateFileNameRsp(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;
                        
                    case "GetSNILS":
                        GetSNILS(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetSNILSText":
                        GetSNILSText(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetPhoto":
                        GetPhoto(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetPIN":
                        GetPIN(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetPINHS":
                        GetPINHS(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "CheckHS":
                        CheckHS(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetMifareMap":
                        GetMifareMap(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "GetMifareMapT":
                        GetMifareMapT(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "TransportApplication":
                        TransportApplication(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    case "MIRPrePay":
                        MIRPrePay(sdata, nodeData, nodeSettings, inputConvert, fFormat, out data);
                        break;

                    default:
                        throw new Exception("Действие '" + action + "' не реализовано");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes code 2 unless a branch had already set ret; execution of
                // the host's later actions can continue.
                if (ret == 0)
                    ret = 2;

                // errMessage starts empty and no handler writes it, so the exception message
                // always ends up here.
                if (errMessage.Length <= 0)
                    errMessage = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Resolves sdata, with spaces removed, to the newest matching file under PhotoPathIn.
        /// Depending on PhotoFileAction it may then copy or move that file. The result is a file
        /// path, or for Binary* actions the hex form of a framed photo record.
        /// </summary>
        private void GetPhoto(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;
            // Every check below throws, and Run turns that into code 2 with the message.
            SetText("> Проверка фото", "", Color.DarkSlateBlue);

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            if (fFormat == null || ((fFormat is FindFormat) == false))
                throw new Exception("Не задан объект формата");
            FindFormat ff = (FindFormat)fFormat;

            if (ff.listKV.ContainsKey("PhotoPathIn") == false)
                throw new Exception("Не задан путь к файлам фото");

            string sh = "";
            string sf = "";
            string sin = "";

            // входной путь
            sin = ff.listKV["PhotoPathIn"];
            // A trailing backslash is removed so that the later "\\" joins do not double it. A
            // relative path is taken relative to the directory of the executing assembly.
            if (sin[sin.Length - 1] == '\\')
                sin = sin.Remove(sin.Length - 1);
            if (Path.IsPathRooted(sin) == false)
                sin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sin;
            if (Directory.Exists(sin) == false)
                throw new Exception("Не найден путь к файлам фото");

            // кодировка данных
            int icp = 1251;
            // The code page defaults to 1251. EncodingOut is read first, and a non-empty
            // PhotoEncoding is read after it and takes precedence. A value that is non-numeric or
            // not positive resets icp to 1251 rather than keeping the earlier setting.
            if (ff.listKV.ContainsKey("EncodingOut"))
            {
                sh = ff.listKV["EncodingOut"];
                if (sh.Length > 0)
                {
                    if (int.TryParse(sh, out icp) == false || icp <= 0)
                        icp = 1251;
                }
            }
            sh = "";
            if (ff.listKV.ContainsKey("PhotoEncoding"))
            {
                sh = ff.listKV["PhotoEncoding"];
                if (sh.Length > 0)
                {
                    if (int.TryParse(sh, out icp) == false || icp <= 0)
                        icp = 1251;
                }
            }

            // выходной путь
            string sout = "";
            // The output directory is optional. If it is missing, sout stays empty, and every
            // action that needs it is stopped by CheckOutPhoto.
            if (ff.listKV.ContainsKey("PhotoPathOut"))
            {
                sout = ff.listKV["PhotoPathOut"];
                if (sout[sout.Length - 1] == '\\')
                    sout = sout.Remove(sout.Length - 1);
                if (Path.IsPathRooted(sout) == false)
                    sout = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sout;
            }

            // удаление пробелов в имени файла
            string spi = sdata;
            // The cleaned name is used as a Directory.GetFiles pattern, so wildcards in sdata can
            // match several files. Matches in all subdirectories are collected in ssd, which the
            // move and delete helpers later work over.
            spi = spi.Replace(" ", "");

            // определить все файлы с таким именем в каталоге фото
            string[] ssd = Directory.GetFiles(sin, spi, SearchOption.AllDirectories);
            // dlt starts at DateTime.MinValue, so the first file always wins the first comparison.
            // Later files replace it only with a strictly newer last-write time, so a tie keeps
            // the earlier match.
            DateTime dlt = DateTime.MinValue;
            DateTime dt;
            foreach (string sd in ssd)
            {
                dt = File.GetLastWriteTime(sd);
                if (dt > dlt)
                {
                    dlt = dt;
                    sf = sd;
                }
            }

            // sf is still empty only when no file matched the pattern.
            if (sf.Length <= 0)
                throw new Exception("Файл фото " + spi + " не найден в каталоге " + sin);


            // данные результата
            string rdata = sf;      // без ошибки - имя файла
            string sfi = sf;           // файл фото
            string sfo = "";        // выходной файл
            string sho = "";

            // With an output directory configured, the default result is the file's would-be path
            // there, even if no PhotoFileAction copies anything.
            if (sout.Length > 0)
            {
                sfo = sout + "\\" + Path.GetFileName(sf);
                rdata = sfo;
            }

            // признак выдачи данных в параметрах
            bool bout = false;

            string sphoto = "";

            // создать копии фото
            if (ff.listKV.ContainsKey("PhotoFileAction"))
            {
                sh = ff.listKV["PhotoFileAction"];
                PhotoFileAction pfa = PhotoFileAction.None;
                try
                {
                    // Enum.Parse is case-sensitive by default, and any failure is rethrown with
                    // the offending value in the message.
                    pfa = (PhotoFileAction)Enum.Parse(typeof(PhotoFileAction), sh);
                }
                catch
                {
                    throw new Exception("Неизвестное значение для PhotoFileAction : " + sh);
                }

                // Each Binary* value is mapped to its file-only twin and sets bout; non-binary
                // values pass through unchanged. For example, BinaryMoveOut becomes MoveOut with
                // bout true: the photo is moved to the output directory, but the hex photo data is
                // returned instead of the path.
                switch (pfa)
                {
                    case PhotoFileAction.Binary:
                        pfa = PhotoFileAction.None;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyDirIn:
                        pfa = PhotoFileAction.CopyDirIn;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyDirInOut:
                        pfa = PhotoFileAction.CopyDirInOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyDirOut:
                        pfa = PhotoFileAction.CopyDirOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyOut:
                        pfa = PhotoFileAction.CopyOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyOutCopyDirIn:
                        pfa = PhotoFileAction.CopyOutCopyDirIn;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryCopyOutMoveDirIn:
                        pfa = PhotoFileAction.CopyOutMoveDirIn;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveDirIn:
                        pfa = PhotoFileAction.MoveDirIn;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveDirInOut:
                        pfa = PhotoFileAction.MoveDirInOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveDirOut:
                        pfa = PhotoFileAction.MoveDirOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveOut:
                        pfa = PhotoFileAction.MoveOut;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveOutCopyDirIn:
                        pfa = PhotoFileAction.MoveOutCopyDirIn;
                        bout = true;
                        break;
                    case PhotoFileAction.BinaryMoveOutMoveDirIn:
                        pfa = PhotoFileAction.MoveOutMoveDirIn;
                        bout = true;
                        break;
                }

                // The binary data is built before the file switch, because the move branches take
                // sfi away from its source location.
                if (bout)
                {
                    // The file is read as text in code page icp and framed by SetOutPhoto. The
                    // same code page then turns it back into bytes for ByteArrayToHexString.
                    sphoto = GetPhoto(sfi, icp);
                    sphoto = SetOutPhoto(sphoto);
                    byte[] b = Encoding.GetEncoding(icp).GetBytes(sphoto);
                    sphoto = CommonFunctions.ByteArrayToHexString(b);
                }

                // "DirIn" means a subfolder named after the input file (FileIn without extension)
                // inside the photo input directory, and "DirOut" means the same subfolder inside
                // the output directory. "Out" means flat in the output directory at sfo. Copies
                // overwrite. Moves delete the target first because File.Move will not replace an
                // existing file. For example, with FileIn batch01.txt and photo p.jpg, CopyDirOut
                // writes sout\batch01\p.jpg and returns that path.
                switch (pfa)
                {
                    // Only the input-side subfolder receives a copy, but when an output directory
                    // is configured the returned path is still sfo, where nothing was written.
                    case PhotoFileAction.CopyDirIn:
                        sin = sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sin);
                        sin = sin + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sin, true);
                        rdata = sin;
                        if (sfo.Length > 0)
                            rdata = sfo;
                        break;

                    // CheckOutPhoto runs first so that an unset output directory fails with a
                    // clear message before any path is built from an empty sout.
                    case PhotoFileAction.CopyDirOut:
                        CheckOutPhoto(sout, pfa);
                        sho = sout + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sho);
                        sho = sho + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sho, true);
                        rdata = sho;
                        break;

                    // The same photo is copied into both dated subfolders, and the output-side
                    // copy is the one reported.
                    case PhotoFileAction.CopyDirInOut:
                        CheckOutPhoto(sout, pfa);
                        sin = sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sin);
                        sho = sout + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sho);
                        sin = sin + "\\" + Path.GetFileName(sfi);
                        sho = sho + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sin, true);
                        File.Copy(sfi, sho, true);
                        rdata = sho;
                        break;

                    // Flat copy into the output directory; sfo exists only because CheckOutPhoto
                    // has already confirmed sout is set.
                    case PhotoFileAction.CopyOut:
                        CheckOutPhoto(sout, pfa);
                        File.Copy(sfi, sfo, true);
                        rdata = sfo;
                        break;

                    // The input-side subfolder copy is made before the flat output copy, and the
                    // output path is reported.
                    case PhotoFileAction.CopyOutCopyDirIn:
                        CheckOutPhoto(sout, pfa);
                        sin = sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sin);
                        sin = sin + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sin, true);
                        File.Copy(sfi, sfo, true);
                        rdata = sfo;
                        break;

                    // The copy to sfo has to happen before MoveDirIn, because MoveDirIn moves sfi
                    // and every other match away from their current paths.
                    case PhotoFileAction.CopyOutMoveDirIn:
                        CheckOutPhoto(sout, pfa);
                        File.Copy(sfi, sfo, true);
                        MoveDirIn(iCon.FileIn, ssd, sin, sfi);
                        rdata = sfo;
                        break;

                    // This branch has no CheckOutPhoto, so it works without an output directory.
                    // The reported path is where MoveDirIn put the chosen file, unless sfo exists
                    // as a name.
                    case PhotoFileAction.MoveDirIn:
                        MoveDirIn(iCon.FileIn, ssd, sin, sfi);
                        sho = sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        sho = sho + "\\" + Path.GetFileName(sfi);
                        rdata = sho;
                        if (sfo.Length > 0)
                            rdata = sfo;
                        break;

                    // The output copy is taken from sfi before MoveDirIn relocates the source
                    // files, which then end up in the input-side subfolder.
                    case PhotoFileAction.MoveDirInOut:
                        CheckOutPhoto(sout, pfa);
                        sho = sout + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sho);
                        CheckExistsDir(sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn));
                        sho = sho + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sho, true);
                        MoveDirIn(iCon.FileIn, ssd, sin, sfi);
                        rdata = sho;
                        break;

                    // File.Delete does not throw when the target is missing, so the
                    // delete-then-move pair acts as an overwriting move. DeleteOldPhoto then
                    // removes the other matched files, so only the newest photo survives.
                    case PhotoFileAction.MoveDirOut:
                        CheckOutPhoto(sout, pfa);
                        sho = sout + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sho);
                        sho = sho + "\\" + Path.GetFileName(sfi);
                        File.Delete(sho);
                        File.Move(sfi, sho);
                        DeleteOldPhoto(ssd, sfi);
                        rdata = sho;
                        break;

                    // Flat overwriting move into the output directory, followed by removal of
                    // every other match in the input tree.
                    case PhotoFileAction.MoveOut:
                        CheckOutPhoto(sout, pfa);
                        File.Delete(sfo);
                        File.Move(sfi, sfo);
                        DeleteOldPhoto(ssd, sfi);
                        rdata = sfo;
                        break;

                    // The input-side subfolder copy is made while sfi still exists; only then is
                    // the file moved out and the other matches deleted.
                    case PhotoFileAction.MoveOutCopyDirIn:
                        sin = sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn);
                        CheckExistsDir(sin);
                        CheckOutPhoto(sout, pfa);
                        sin = sin + "\\" + Path.GetFileName(sfi);
                        File.Copy(sfi, sin, true);
                        File.Delete(sfo);
                        File.Move(sfi, sfo);
                        DeleteOldPhoto(ssd, sfi);
                        rdata = sfo;
                        break;

                    // sfo receives a copy, and MoveDirIn then relocates all matches, including
                    // sfi, into the input-side subfolder.
                    case PhotoFileAction.MoveOutMoveDirIn:
                        CheckOutPhoto(sout, pfa);
                        CheckExistsDir(sin + "\\" + Path.GetFileNameWithoutExtension(iCon.FileIn));
                        File.Copy(sfi, sfo, true);
                        MoveDirIn(iCon.FileIn, ssd, sin, sfi);
                        rdata = sfo;
                        break;
                }
            }

            // In binary mode the hex string replaces whatever path the file action computed; the
            // file operations still take place.
            if (bout)
                rdata = sphoto;

            odata = rdata;
        }


        // удаление старых фото
        private void DeleteOldPhoto(string[] ssd, string sfi)
        {
            // Uses ordinal string equality. sfi was taken from ssd, so exactly the chosen entry is
            // spared and every other match is deleted.
            for (int i = 0; i < ssd.Length; i++)
            {
                if (ssd[i] != sfi)
                    File.Delete(ssd[i]);
            }
        }

        // перенос фото с созданием каталогов по имени перс. файла
        private void MoveDirIn(string fileIn, string[] ssd, string spi, string sfi)
        {
            // Moves every matched file into spi\<input file name without extension>. The chosen
            // file keeps its name; any other file gets "_NN", its 1-based position in ssd, before
            // the extension. For example, with ssd = [a\p.jpg, b\p.jpg] and sfi = b\p.jpg, the
            // results are p_01.jpg and p.jpg. The "d2" format is a minimum width, so position 100
            // gives "_100".
            string spf = "";
            string s = "";

            spf = spi + "\\" + Path.GetFileNameWithoutExtension(fileIn);
            CheckExistsDir(spf);

            for (int i = 0; i < ssd.Length; i++)
            {
                if (ssd[i] == sfi)
                {
                    s = spf + "\\" + Path.GetFileName(sfi);
                }
                else
                {
                    s = spf + "\\" + Path.GetFileNameWithoutExtension(ssd[i]) + "_" + (i + 1).ToString("d2") + Path.GetExtension(ssd[i]);
                }
                // The delete makes the move overwrite, since File.Move throws when the destination
                // already exists.
                File.Delete(s);
                File.Move(ssd[i], s);
            }
        }

        /// <summary>
        /// Creates the directory only when it is missing; CreateDirectory also builds any missing
        /// parents. A creation failure is rethrown with the path included.
        /// </summary>
        private void CheckExistsDir(string str)
        {
            // каталог входных данных
            if (Directory.Exists(str) == false)
            {
                try
                {
                    Directory.CreateDirectory(str);
                }
                catch (Exception ex)
                {
                    throw new Exception("Ошибка создания каталога '" + str + "' : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Guards every action that writes into the output directory: an empty spo throws with the
        /// action name, and a missing directory is created.
        /// </summary>
        private void CheckOutPhoto(string spo, PhotoFileAction photoFileAction)
        {
            if (spo.Length <= 0)
                throw new Exception("Не задан выходной каталог для PhotoFileAction = '" + photoFileAction.ToString() + "'");

            if (Directory.Exists(spo) == false)
            {
                try
                {
                    Directory.CreateDirectory(spo);
                }
                catch (Exception ex)
                {
                    throw new Exception("Ошибка создания каталога '" + spo + "' : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Loads the whole photo file as text in the given code page. The reader is closed in
        /// finally whether the read succeeds or throws.
        /// </summary>
        private String GetPhoto(string filePhoto, int codePage)
        {
            string sout = "";
            StreamReader sr = null;
            try
            {
                if (File.Exists(filePhoto) == false)
                    throw new Exception("Файл фото '" + filePhoto + "' не найден.");

                sr = new StreamReader(filePhoto, Encoding.GetEncoding(codePage));
                sout = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                sr = null;
            }
            return sout;
        }

        /// <summary>
        /// Builds a fixed frame around the photo text: a 7-digit zero-padded count, "CA", 28
        /// spaces, the fixed marker, 20 spaces, the photo, then six NUL characters. The header is
        /// 72 characters long. For a 1000-character photo the count is 1071, written "0001071", and
        /// the whole frame is 1078 characters. PadLeft never truncates, so photos of 9,999,929
        /// characters or more produce an 8-digit count.
        /// </summary>
        private String SetOutPhoto(string sPhoto)
        {
            string sout = "";

            // длина фотографии, дополненная ведущими нулями
            string sph = (sPhoto.Length + 71).ToString();
            sph = sph.PadLeft(7, '0');
            sout = sout + sph;

            // дополнительно "CA"
            sout = sout + "CA";

            // заполнить неиспользуемый заголовок
            sph = new string(' ', 28);
            sout = sout + sph;

            sout = sout + ":10010000010000";

            sph = new string(' ', 20);
            sout = sout + sph;

            // и непосредственно фотография
            sout = sout + sPhoto;

            // A new byte array is all zeros, so decoding it with code page 1251 yields six U+0000
            // characters, which encode back to six zero bytes.
            byte[] sdn = new byte[6];
            sph = Encoding.GetEncoding(1251).GetString(sdn);
            sout = sout + sph;

            return sout;
        }

        // получение СНИЛС
        private void GetSNILS(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            // Reads a '|'-separated record with these fields: 0 surname, 1 first name, 2 middle
            // name, 3 birth date, 4 sex, 5 passport series, 6 passport number, 7 issue date (dates
            // as yyyy-MM-dd). A record with fewer than 8 fields fails on the index. The citizen is
            // looked up on the CITIZENINFO server; on success the values are stored in listKV and
            // returned as SNILS, OMS, CLID and CODEL joined by the delimiter.
            odata = null;
            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            // An empty server list is rejected early; the CITIZENINFO key itself is checked
            // separately below.
            if (iCon.listServers.Count <= 0)
                throw new Exception("Не задан сервер");

            SetText("> Обращение к ЦИТ", "", Color.DarkSlateBlue);

            try
            {
                bool bValid = false;
                // With ValidatePassport set to TRUE (case-insensitive), the acceptance test below
                // also requires VALIDPASSPORT to start with '1'.
                if (iCon.FindFormat.listKV.ContainsKey("ValidatePassport") && iCon.FindFormat.listKV["ValidatePassport"].ToUpper() == "TRUE")
                    bValid = true;

                // формат даты входных данных
                DateTimeFormatInfo formatDateSave = new DateTimeFormatInfo();
                // The format info is passed as the provider to DateTime.Parse, so parsing uses its
                // patterns rather than the thread culture's.
                formatDateSave.ShortDatePattern = "yyyy-MM-dd";

                string[] ssd = sdata.Split('|');

                // 1   Серия паспорта
                string sPS = ssd[5].Replace(" ", "");

                // 2   Номер паспорта
                string sPN = ssd[6].Replace(" ", "");

                // Дата рождения
                DateTime dtBirth = DateTime.Parse(ssd[3].Trim(), formatDateSave);
                DateTime dtPass = DateTime.Parse(ssd[7].Trim(), formatDateSave);

                // Rebuilding the values from year, month and day drops any time of day, so the
                // server receives a pure date.
                DateTime dtBir = new DateTime(dtBirth.Year, dtBirth.Month, dtBirth.Day);
                DateTime dtPas = new DateTime(dtPass.Year, dtPass.Month, dtPass.Day);

                Dictionary<string, object> inputInfo = new Dictionary<string, object>();
                if (iCon.listServers.ContainsKey("CITIZENINFO") == false)
                    throw new Exception("Не найден сервер 'CITIZENINFO'");
                ServerData sd = (ServerData)iCon.listServers["CITIZENINFO"];
                // The client is built and cached in sd.server only when none exists yet, so the
                // credentials are read on first use and later calls reuse that client.
                SetServerCITIZENINFO(sd, inputInfo, iCon);

                inputInfo["LASTNAME"] = ssd[0].Trim();          // Фамилия
                inputInfo["FIRSTNAME"] = ssd[1].Trim();         // Имя
                inputInfo["MIDDLENAME"] = ssd[2].Trim();        // Отчество
                inputInfo["BIRTHDATE"] = dtBir;                 // Дата рождения
                inputInfo["SEX"] = ssd[4].Trim();               // Пол
                inputInfo["PASSPORTSERIES"] = sPS;              // Серия паспорта
                inputInfo["PASSPORTNUMBER"] = sPN;              // Номер паспорта
                inputInfo["PASSPORTDATE"] = dtPas;              // Дата выдачи


                // установка статуса
                if (iCon.FindFormat.listKV.ContainsKey("InitialStatus"))
                {
                    try
                    {
                        string sInitialStatus = iCon.FindFormat.listKV["InitialStatus"];
                        SCARD_STATUS stat = 0;
                        try
                        {
                            stat = (SCARD_STATUS)Enum.Parse(typeof(SCARD_STATUS), sInitialStatus);
                        }
                        catch
                        {
                            throw new Exception("Неизвестное значение для SCARD_STATUS : " + sInitialStatus);
                        }

                        inputInfo["STATUS"] = stat;

                        SetText("   > Изменение статуса на " + stat.ToString(), "", Color.DarkSlateBlue);
                        try
                        {
                            CitizenRequest cr = (CitizenRequest)sd.server;
                            cr.SetStatus(inputInfo, false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                SetText("   > Запрос СНИЛС", "", Color.DarkSlateBlue);
                Dictionary<string, object> returnInfo = null;
                // A direct cast, so sd.server must hold a CitizenRequest; SetServerCITIZENINFO
                // guarantees this only when it built the client itself.
                returnInfo = ((CitizenRequest)sd.server).GetCitizenInfo(inputInfo, false);

                if (returnInfo == null || returnInfo.Count <= 0)
                    throw new Exception("Не получены данные гражданина.");

                string stSNILS = "";        // 2   СНИЛС
                string stOMS = "";          // 4   Полис ОМС
                string stCLID = "";         // 7   ID льготника
                string stCODEL = "";        // 8   код льготника
                string stVALIDPASSPORT = "";// проверка паспорта

                // Each value is taken only when its key is present and not null; the cast requires
                // the server to return strings.
                if (returnInfo.ContainsKey("SNILS") && returnInfo["SNILS"] != null)
                    stSNILS = (string)returnInfo["SNILS"];

                if (returnInfo.ContainsKey("OMS") && returnInfo["OMS"] != null)
                    stOMS = (string)returnInfo["OMS"];

                if (returnInfo.ContainsKey("CLID") && returnInfo["CLID"] != null)
                    stCLID = (string)returnInfo["CLID"];

                if (returnInfo.ContainsKey("CODEL") && returnInfo["CODEL"] != null)
                    stCODEL = (string)returnInfo["CODEL"];

                if (returnInfo.ContainsKey("VALIDPASSPORT") && returnInfo["VALIDPASSPORT"] != null)
                    stVALIDPASSPORT = (string)returnInfo["VALIDPASSPORT"];

                // CLID must parse as a positive long. For example, "0123" gives 123 and is
                // accepted, while "0" or non-numeric text is rejected by the check below.
                long lCLID = 0;
                if (long.TryParse(stCLID, out lCLID) == false)
                    lCLID = 0;


                // sl summarises the inputs and returned values for the error message. The
                // acceptance test requires that SNILS starts with a digit, that CLID starts with a
                // digit and is positive, that CODEL starts with a digit and, if validation is on,
                // that VALIDPASSPORT starts with '1'. OMS is not checked here.
                string sl = "PS:" + sPS + " PN:" + sPN + " SNILS:"+stSNILS+" OMS:"+stOMS+" CLID:"+stCLID+" CODEL:"+stCODEL+" VALIDP:"+stVALIDPASSPORT;
                // проверить возвращённые данные
                if (stSNILS.Length <= 0 || Char.IsDigit(stSNILS[0]) == false
                     || (bValid && (stVALIDPASSPORT.Length <= 0 || Char.IsDigit(stVALIDPASSPORT[0]) == false || stVALIDPASSPORT[0] != '1'))
                    || (stCLID.Length <= 0 || Char.IsDigit(stCLID[0]) == false || lCLID <= 0 || stCODEL.Length <= 0 || Char.IsDigit(stCODEL[0]) == false)
                  )
                {
                    throw new Exception("Не получены данные гражданина : " + sl);
                }

                // The results are written into the shared listKV, so later actions on the same
                // format can read the SNILS, CLID and other values.
                iCon.FindFormat.listKV["SNILS"] = stSNILS;
                iCon.FindFormat.listKV["OMS"] = stOMS;
                iCon.FindFormat.listKV["CLID"] = stCLID;
                iCon.FindFormat.listKV["CODEL"] = stCODEL;
                iCon.FindFormat.listKV["VALIDPASSPORT"] = stVALIDPASSPORT;

                // вешние данные для проверки ИКСом
                odata = stSNILS + iCon.delimiter + stOMS + iCon.delimiter + stCLID + iCon.delimiter + stCODEL;
            }
            catch (Exception ex)
            {
                // On any failure the output becomes four empty fields, and it stays in Run's data
                // even though the exception propagates.
                odata = iCon.delimiter + iCon.delimiter + iCon.delimiter;

                throw ex;
            }
        }

        /// <summary>
        /// Builds the CITIZENINFO client once and caches it in sd.server. Credentials are resolved
        /// with increasing precedence: built-in defaults, then the server's addData keys ID, Key,
        /// Login, Password and TIMEOUT, then the same keys in FindFormat.listKV. BASEURL comes from
        /// sd.ip. If the client already exists, inputInfo is left unchanged.
        /// </summary>
        private void SetServerCITIZENINFO(ServerData sd, Dictionary<string, object> inputInfo, InputConvert ic)
        {
            if (sd.server == null)
            {
                // тестовые данные
                string clientid = "YOUR_CLIENT_ID";
                string secretid = "YOUR_CLIENT_SECRET";
                string userlogin = "YOUR_LOGIN";
                string userpass = "YOUR_PASSWORD";

                inputInfo["CLIENTID"] = clientid;
                inputInfo["SECRETID"] = secretid;
                inputInfo["USERLOGIN"] = userlogin;
                inputInfo["USERPASS"] = userpass;

                if (sd.addData != null && sd.addData.Count > 0)
                {
                    if (sd.addData.ContainsKey("ID"))
                        inputInfo["CLIENTID"] = sd.addData["ID"];

                    if (sd.addData.ContainsKey("Key"))
                        inputInfo["SECRETID"] = sd.addData["Key"];

                    if (sd.addData.ContainsKey("Login"))
                        inputInfo["USERLOGIN"] = sd.addData["Login"];

                    if (sd.addData.ContainsKey("Password"))
                        inputInfo["USERPASS"] = sd.addData["Password"];

                    if (sd.addData.ContainsKey("TIMEOUT"))
                        inputInfo["TIMEOUT"] = sd.addData["TIMEOUT"];

                    // Any other addData keys pass through under their own names. The four
                    // credential keys are skipped because they were already mapped to other names,
                    // and TIMEOUT is skipped because it is already present.
                    foreach (string s in sd.addData.Keys)
                    {
                        if (s != "ID" && s != "Key" && s != "Login" && s != "Password" && inputInfo.ContainsKey(s) == false)
                            inputInfo[s] = sd.addData[s];
                    }
                }

                if (ic.FindFormat.listKV.ContainsKey("ID"))
                    inputInfo["CLIENTID"] = ic.FindFormat.listKV["ID"];

                if (ic.FindFormat.listKV.ContainsKey("Key"))
                    inputInfo["SECRETID"] = ic.FindFormat.listKV["Key"];

                if (ic.FindFormat.listKV.ContainsKey("Login"))
                    inputInfo["USERLOGIN"] = ic.FindFormat.listKV["Login"];

                if (ic.FindFormat.listKV.ContainsKey("Password"))
                    inputInfo["USERPASS"] = ic.FindFormat.listKV["Password"];

                if (ic.FindFormat.listKV.ContainsKey("TIMEOUT"))
                    inputInfo["TIMEOUT"] = ic.FindFormat.listKV["TIMEOUT"];


                // The server address from the ServerData entry becomes the client's base URL.
                inputInfo["BASEURL"] = sd.ip;

                sd.server = new CitizenRequest(inputInfo);
            }
        }

        /// <summary>
        /// The per-record callback type used by ChangeStatus: num is the record's index and text is
        /// the selected line. Returning false marks the record as failed.
        /// </summary>
        public delegate bool EventRecordStatus(int num, string text, InputWhile.ParseData pd);


        /// <summary>
        /// Applies status changes for one output record. Field IndexInfo of the line holds
        /// Base64-encoded XML whose Data elements are keyed by the DataElement attribute, and field
        /// IndexSNILS holds the SNILS. Every failure is caught, reported through SetText as an
        /// error with a 1-based card number, and turned into false, so ChangeStatus can carry on
        /// with the remaining records.
        /// </summary>
        private bool Record_onEventSetStatus(int num, string text, InputWhile.ParseData pd)
        {
            try
            {

                CultureInfo ci = CultureInfo.InvariantCulture;
                string sSurName = "";

                // Only the first character of the converter's delimiter is used to split the line.
                string[] sArr = text.Split(pd.ic.delimiter[0]);
                int idxInfo = -1;
                int idxSNILS = -1;

                // Both indexes must be present and parse as integers, and negative values are
                // rejected. A value past the field count throws when the field is read and lands
                // in the catch.
                if (pd.ic.FindFormat.listKV.ContainsKey("IndexInfo") == false || int.TryParse(pd.ic.FindFormat.listKV["IndexInfo"], out idxInfo) == false)
                    throw new Exception("Не задан 'IndexInfo'");
                if (pd.ic.FindFormat.listKV.ContainsKey("IndexSNILS") == false || int.TryParse(pd.ic.FindFormat.listKV["IndexSNILS"], out idxSNILS) == false)
                    throw new Exception("Не задан 'IndexSNILS'");
                if (idxInfo < 0 || idxSNILS < 0)
                    throw new Exception("Неверно задан 'IndexInfo' или 'IndexSNILS'");

                string sBase64 = sArr[idxInfo];
                string sSNILS = sArr[idxSNILS];

                // The Base64 text is decoded into a byte stream and loaded as an XmlDocument; the
                // reader is closed once loading finishes.
                byte[] ssd = Convert.FromBase64String(sBase64);
                MemoryStream stream = new MemoryStream(ssd);
                XmlReader xreader = XmlReader.Create(stream);
                XmlDocument doc = new XmlDocument();
                doc.Load(xreader);
                xreader.Close();
                xreader = null;

                Dictionary<string, object> inputInfo = new Dictionary<string, object>();
                if (pd.ic.listServers.ContainsKey("CITIZENINFO") == false)
                    throw new Exception("Не найден сервер 'CITIZENINFO'");
                ServerData sd = (ServerData)pd.ic.listServers["CITIZENINFO"];
                SetServerCITIZENINFO(sd, inputInfo, pd.ic);

                XmlNode xnode = null;

                // фамилия
                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='F']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'F'");
                inputInfo["LASTNAME"] = xnode.Attributes["Value"].Value.Trim();

                // имя
                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='I']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'I'");
                inputInfo["FIRSTNAME"] = xnode.Attributes["Value"].Value.Trim();

                // отчество
                sSurName = "";
                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='O']");
                if (xnode != null && xnode.Attributes["Value"] != null && xnode.Attributes["Value"].Value.Trim().Length > 0)
                    sSurName = xnode.Attributes["Value"].Value.Trim();
                inputInfo["MIDDLENAME"] = sSurName;

                // пол
                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='GEND']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'GEND'");
                inputInfo["SEX"] = xnode.Attributes["Value"].Value.Trim();

                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='D']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'D'");
                // ParseExact with the invariant culture accepts only yyyy-MM-dd, so any other date
                // layout fails the record.
                DateTime dtBirth = DateTime.ParseExact(xnode.Attributes["Value"].Value.Trim(), "yyyy-MM-dd", ci);

                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='P_DT']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'P_DT'");
                DateTime dtPass = DateTime.ParseExact(xnode.Attributes["Value"].Value.Trim(), "yyyy-MM-dd", ci);

                DateTime dtBir = new DateTime(dtBirth.Year, dtBirth.Month, dtBirth.Day);
                DateTime dtPas = new DateTime(dtPass.Year, dtPass.Month, dtPass.Day);

                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='P_S']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'P_S'");
                // Spaces inside the passport series and number are removed, so "12 34" is sent as
                // "1234".
                string sPS = xnode.Attributes["Value"].Value.Trim().Replace(" ", "");

                xnode = doc.DocumentElement.SelectSingleNode("Data[@DataElement='P_N']");
                if (xnode == null || xnode.Attributes["Value"] == null || xnode.Attributes["Value"].Value.Trim().Length <= 0)
                    throw new Exception("Не найден 'P_N'");
                string sPN = xnode.Attributes["Value"].Value.Trim().Replace(" ", "");

                inputInfo["BIRTHDATE"] = dtBir;
                inputInfo["PASSPORTSERIES"] = sPS;
                inputInfo["PASSPORTNUMBER"] = sPN;
                inputInfo["PASSPORTDATE"] = dtPas;

                inputInfo["SNILS"] = sSNILS;

                // установка статуса
                string sStatusInfo = pd.ic.FindFormat.listKV["ChangeStatus"];
                // The statuses are applied in list order. For a value "A,B", A is set and then B.
                // If one fails, the statuses already set stay applied and the record is reported
                // as failed.
                sArr = sStatusInfo.Split(',');
                SCARD_STATUS stat = 0;
                foreach (string s in sArr)
                {
                    try
                    {
                        stat = (SCARD_STATUS)Enum.Parse(typeof(SCARD_STATUS), s);
                    }
                    catch
                    {
                        throw new Exception("Неизвестное значение для SCARD_STATUS : " + s);
                    }

                    inputInfo["STATUS"] = stat;

                    ((CitizenRequest)sd.server).SetStatus(inputInfo, false);
                    // This message is shown only after SetStatus returns, so a server failure
                    // skips it and goes to the catch.
                    SetText(" > Карта №" + (num + 1) + " Изменение статуса на " + stat.ToString(), "", Color.DarkSlateBlue);
                }
            }
            catch (Exception ex)
            {
                SetText("", "Карта №" + (num + 1) + " SetStatus : " + ex.Message, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the status callback once per record, passing the line that matches the record's
        /// tStatus: the PIN, Proc or Data line. For a failed record, each non-empty line is
        /// appended to an Error subfolder beside the matching common file. The writers open lazily
        /// on the first failure and are always closed in finally.
        /// </summary>
        private void ChangeStatus(List<CDPObject> listR, EventRecordStatus onEventSetStatus, InputWhile.ParseData pd)
        {
            StreamWriter swSD = null;
            StreamWriter swSP = null;
            StreamWriter swSR = null;

            string s = "";
            try
            {
                for (int k = 0; k < listR.Count; k++)
                {
                    if (listR[k].tStatus == TypeCDPData.Pin)
                        s = listR[k].sPin;
                    else if (listR[k].tStatus == TypeCDPData.Proc)
                        s = listR[k].sProc;
                    else
                        s = listR[k].sData;

                    // k is passed as the record number; the callback adds 1 when it reports.
                    if (onEventSetStatus(k, s, pd) == false)
                    {
                        if (listR[k].sData.Length > 0)
                        {
                            if (swSD == null)
                                swSD = CreateErrorWriter(pd.sFileNameDataCommon, pd.iEncodingDataCommon);
                            swSD.WriteLine(listR[k].sData);
                        }

                        if (listR[k].sPin.Length > 0)
                        {
                            if (swSP == null)
                                swSP = CreateErrorWriter(pd.sFileNamePinCommon, pd.iEncodingPinCommon);
                            swSP.WriteLine(listR[k].sPin);
                        }

                        if (listR[k].sProc.Length > 0)
                        {
                            if (swSR == null)
                                swSR = CreateErrorWriter(pd.sFileNameProcCommon, pd.iEncodingProcCommon);
                            swSR.WriteLine(listR[k].sProc);
                        }

                        // Failed records are set to null rather than removed, so the indexes stay
                        // aligned and AfterProcess's merge loop skips them.
                        listR[k] = null;
                    }
                }
            }
            finally
            {
                if (swSD != null)
                {
                    swSD.Flush();
                    swSD.Close();
                }
                swSD = null;

                if (swSP != null)
                {
                    swSP.Flush();
                    swSP.Close();
                }
                swSP = null;

                if (swSR != null)
                {
                    swSR.Flush();
                    swSR.Close();
                }
                swSR = null;
            }
        }


        /// <summary>
        /// An offline variant of GetSNILS. The passport series and number come from the first two
        /// '|' fields and are matched in tab-separated text files under PathPersoData (default: the
        /// PersoData folder beside the assembly), read with the EncodingPersoData code page
        /// (default 1251).
        /// </summary>
        private void GetSNILSText(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;
            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            SetText("> Запрос СНИЛС из файла", "", Color.DarkSlateBlue);


            string[] ssd = sdata.Split('|');
            if (ssd.Length < 2)
                throw new Exception("Неверные входные данные : " + sdata);


            // 1   Серия паспорта
            string sPS = ssd[0].Replace(" ", "");

            // 2   Номер паспорта
            string sPN = ssd[1].Replace(" ", "");


            // кодировка данных
            string spr = "";
            int icp = 1251;
            if (iCon.FindFormat.listKV.ContainsKey("EncodingPersoData"))
            {
                spr = iCon.FindFormat.listKV["EncodingPersoData"];
                if (spr.Length > 0)
                {
                    if (int.TryParse(spr, out icp) == false || icp <= 0)
                        icp = 1251;
                }
            }

            // каталог данных
            string ssp = "";
            if (iCon.FindFormat.listKV.ContainsKey("PathPersoData"))
                ssp = iCon.FindFormat.listKV["PathPersoData"];
            else
                ssp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PersoData";
            // A trailing backslash is removed before the path is passed on for file enumeration.
            if (ssp[ssp.Length - 1] == '\\')
                ssp = ssp.Remove(ssp.Length - 1);

            try
            {
                GetRespDataText(iCon, nodeSettings, ssp, icp, sPS, sPN, iCon.delimiter, out odata);
            }
            catch (Exception ex)
            {
                // As in GetSNILS, the caller receives four empty fields while the exception
                // propagates.
                odata = iCon.delimiter + iCon.delimiter + iCon.delimiter;
                throw ex;
            }
        }

        /// <summary>
        /// Reads column indexes from the Field elements of nodeSettings, then scans every *.txt
        /// file in pathData. The first line whose PS and PN columns equal ps and pn, with spaces
        /// removed, supplies the SNILS, OMS, CLID and CODEL columns. The method either returns true
        /// or throws.
        /// </summary>
        private bool GetRespDataText(InputConvert ic, XmlNode nodeSettings, string pathData, int codePage, string ps, string pn, string delimiter, out object odata)
        {
            odata = "";

            string sout = "";
            string ssnils = "";
            string soms = "";
            string sclid = "";
            string scodel = "";
            string sh = "";
            StreamReader sr = null;
            string s = "";
            string[] ssd = null;

            XmlNodeList xnList = null;
            XmlNode xnode = null;
            int iPS = -1;
            int iPN = -1;
            int iSNILS = -1;
            int iOMS = -1;
            int iCLID = -1;
            int iCODEL = -1;
            string sindx = "";
            string sName = "";


            // узел таблицы
            xnList = nodeSettings.SelectNodes("Field");
            if (xnList.Count == 1)
                xnList = xnList[0].SelectNodes("Field");

            foreach (XmlNode xn in xnList)
            {
                xnode = xn.SelectSingleNode("Name");
                if (xnode == null || xnode.InnerText.Trim().Length <= 0)
                    throw new Exception("Нет элемента 'Name'");
                sName = xnode.InnerText.Trim();

                // Only these six names matter. Other fields are skipped before an Index element is
                // demanded, so they need no Index.
                switch (sName)
                {
                    case "PS":
                    case "PN":
                    case "SNILS":
                    case "OMS":
                    case "ClientId":
                    case "Privileges":
                        break;
                    default:
                        continue;
                }

                xnode = xn.SelectSingleNode("Index");
                if (xnode == null || xnode.InnerText.Trim().Length <= 0)
                    throw new Exception("Нет элемента 'Index' для поля '" + sName + "'");
                sindx = xnode.InnerText.Trim();

                // Each index starts at -1. If a name is not configured, its index stays -1 and
                // reading that column throws inside the per-file try, so the error goes into sout
                // and the final check throws.
                switch (sName)
                {
                    case "PS":
                        if (int.TryParse(sindx, out iPS) == false || iPS < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                    case "PN":
                        if (int.TryParse(sindx, out iPN) == false || iPN < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                    case "SNILS":
                        if (int.TryParse(sindx, out iSNILS) == false || iSNILS < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                    case "OMS":
                        if (int.TryParse(sindx, out iOMS) == false || iOMS < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                    case "ClientId":
                        if (int.TryParse(sindx, out iCLID) == false || iCLID < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                    case "Privileges":
                        if (int.TryParse(sindx, out iCODEL) == false || iCODEL < 0)
                            throw new Exception("Неверный индекс для поля '" + sName + "'");
                        break;
                }
            }

            // поиск файлов
            bool bOk = false;
            // Directory.GetFiles does not promise an order, so if several files hold the same
            // passport, which match wins depends on the enumeration.
            string[] ss = Directory.GetFiles(pathData, "*.txt");
            foreach (string sfile in ss)
            {
                if (bOk == true)
                    break;
                sr = null;
                try
                {
                    // An empty file is skipped with continue; finally still closes its reader.
                    sr = new StreamReader(sfile, Encoding.GetEncoding(codePage));
                    // чтение строк
                    if (sr.BaseStream.Length <= 0)
                        continue;

                    while (sr.Peek() > -1)
                    {
                        s = sr.ReadLine().Trim();
                        // Only lines starting with a digit are data; headers and blank lines are
                        // skipped.
                        if (s.Length <= 0 || Char.IsDigit(s[0]) == false)
                            continue;

                        ssd = s.Split('\t');
                        // Each column is bounds-checked just before use. A short line throws,
                        // which ends the scan of that whole file and records the message, but the
                        // next file is still tried.
                        if (iPS >= ssd.Length)
                            throw new Exception("Неверный формат файла : количество полей");
                        // сравнить паспорт
                        sh = ssd[iPS].Trim();
                        sh = sh.Replace(" ", "");
                        if (sh == ps)
                        {
                            if (iPN >= ssd.Length)
                                throw new Exception("Неверный формат файла : количество полей");
                            sh = ssd[iPN].Trim();
                            sh = sh.Replace(" ", "");
                            if (sh == pn)
                            {
                                if (iSNILS >= ssd.Length)
                                    throw new Exception("Неверный формат файла : количество полей");
                                ssnils = ssd[iSNILS].Trim();
                                if (iOMS >= ssd.Length)
                                    throw new Exception("Неверный формат файла : количество полей");
                                soms = ssd[iOMS].Trim();
                                if (iCLID >= ssd.Length)
                                    throw new Exception("Неверный формат файла : количество полей");
                                sclid = ssd[iCLID].Trim();
                                if (iCODEL >= ssd.Length)
                                    throw new Exception("Неверный формат файла : количество полей");
                                scodel = ssd[iCODEL].Trim();

                                bOk = true;
                                // break leaves the line loop, and bOk stops the file loop at the
                                // top of its next pass.
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Messages from failed files are joined with '#', and they appear only if no
                    // usable match is found.
                    if (sout.Length > 0)
                        sout += "#";
                    sout += ex.Message;
                }
                finally
                {
                    if (sr != null)
                        sr.Close();
                    sr = null;
                }
            }

            string sl = "PS:" + ps + " PN:" + pn + " SNILS:" + ssnils + " OMS:" + soms + " CLID:" + sclid + " CODEL:" + scodel;
            // All four values must start with a digit. Here OMS is required as well, unlike in the
            // server path.
            if (ssnils.Length <= 0 || Char.IsDigit(ssnils[0]) == false 
                || soms.Length <= 0 || Char.IsDigit(soms[0]) == false
                || sclid.Length <= 0 || Char.IsDigit(sclid[0]) == false
                || scodel.Length <= 0 || Char.IsDigit(scodel[0]) == false)
            {
                throw new Exception("Не получен СНИЛС" + ((sout.Length > 0) ? " : " + sout+" " : " ") + sl);
            }

            ic.FindFormat.listKV["SNILS"] = ssnils;
            ic.FindFormat.listKV["OMS"] = soms;
            ic.FindFormat.listKV["CLID"] = sclid;
            ic.FindFormat.listKV["CODEL"] = scodel;
            // A file match stands for a validated passport, so VALIDPASSPORT is set to "1" and
            // later steps read the same keys as after a server lookup.
            ic.FindFormat.listKV["VALIDPASSPORT"] = "1";

            sout = "";
            odata = ssnils + delimiter + soms + delimiter + sclid + delimiter + scodel;
            return true;
        }

        // создание имени файла входных данных
        private void CreateFileNameIn(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            // Returns FileIn as stored. If nodeSettings has a NumberRecord attribute equal to TRUE
            // (case-insensitive), the delimiter and the record number are appended.
            odata = ((InputConvert)inputConvert).FileIn;
            if (nodeSettings.Attributes["NumberRecord"] != null && nodeSettings.Attributes["NumberRecord"].Value.Trim().ToUpper() == "TRUE")
                odata = (string)odata + ((InputConvert)inputConvert).delimiter + ((InputConvert)inputConvert).NumberRecord;
        }

        // создание имени файла результата IIB
        private void CreateFileNameRsp(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            // Takes the bare file name, upper-cases it and replaces every "REQ" with "RSP". For
            // example, "req_01.xml" becomes "RSP_01.XML".
            odata = System.IO.Path.GetFileName(((InputConvert)inputConvert).FileIn).ToUpper().Replace("REQ", "RSP");
        }

        // создание формата ответа IIB
        private void CreateResponse(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            // This action yields null data, so Run returns 0 with nothing to send.
            odata = null;
        }

        // обработка на сервере
        private void BeforeProcess(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            // Runs each child Action node through Run with the same input. Every call overwrites
            // odata, so only the last action's result is returned. Nodes without a non-blank Name
            // are skipped, and the first non-zero code throws with that action's message.
            odata = null;
            string errMess = "";
            XmlNodeList xnList = nodeData.SelectNodes("Action");
            foreach (XmlNode xn in xnList)
            {
                if (xn.Attributes["Name"] != null && xn.Attributes["Name"].Value != null && xn.Attributes["Name"].Value.Trim().Length > 0)
                    if (Run(xn.Attributes["Name"].Value.Trim(), sdata, xn, nodeSettings, inputConvert, fFormat, out odata, out errMess) != 0)
                        throw new Exception(errMess);
            }
        }

        /// <summary>
        /// Reads a directory path from the child node xp, removes a trailing backslash and resolves
        /// a relative path against the assembly's directory. It then creates Path.GetDirectoryName
        /// of that path, which is the parent directory. The path comes back with a trailing
        /// backslash, or empty when the node is missing or blank.
        /// </summary>
        private string CreatePath(XmlNode nodeP, string xp)
        {
            string sPath = "";
            XmlNode xn = nodeP.SelectSingleNode(xp);
            if (xn != null && xn.InnerText.Trim().Length > 0)
            {
                sPath = xn.InnerText.Trim();
                if (sPath[sPath.Length - 1] == '\\')
                    sPath = sPath.Remove(sPath.Length - 1);
                if (Path.IsPathRooted(sPath) == false)
                    sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sPath;

                Directory.CreateDirectory(Path.GetDirectoryName(sPath));

                sPath += "\\";
            }
            return sPath;
        }

        /// <summary>
        /// CDP/FileExe is required and must point to an existing file. The three directory settings
        /// are optional and come back as empty strings when absent.
        /// </summary>
        private void ParseSettings(XmlNode nodeP, out string sCDP, out string pathErr, out string pathIni, out string pathOut)
        {
            XmlNode xn = null;
            string fe = "";

            xn = nodeP.SelectSingleNode("CDP/FileExe");
            if (xn == null || xn.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан путь к CDP в DPService.xml");

            fe = xn.InnerText.Trim();
            if (Path.IsPathRooted(fe) == false)
                fe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fe;
            if (File.Exists(fe) == false)
                throw new Exception("Не найден CDP");
            sCDP = fe;

            pathErr = CreatePath(nodeP, "CDP/PathError");
            pathOut = CreatePath(nodeP, "CDP/PathOut");
            pathIni = CreatePath(nodeP, "CDP/PathIni");
        }

        /// <summary>
        /// Builds the external-data key from the parent of SourceKey: "a/b/c" with key "Ini"
        /// becomes "a/b/Ini". A SourceKey with no '/' after position 0 gives "/Ini". The prefix
        /// output is discarded, and any failure is rethrown with an "ExternalData : " prefix.
        /// </summary>
        private string GetKeyData(FindFormat findFormat, string key)
        {
            try
            {
                string sPath = "";
                int ki = findFormat.SourceKey.LastIndexOf('/');
                if (ki > 0)
                    sPath = findFormat.SourceKey.Substring(0, ki);

                string prefix = "";
                return findFormat.GetExternalData(sPath + "/" + key, out prefix);
            }
            catch (Exception ex)
            {
                throw new Exception("ExternalData : " + ex.Message);
            }
        }

        /// <summary>
        /// A relative result is prefixed with spath, which already ends in a backslash when it
        /// comes from CreatePath, or otherwise with the assembly's directory. With bExist set, a
        /// missing file throws with both the key and the resolved path.
        /// </summary>
        private string GetFileKeyData(FindFormat ff, string key, string spath, bool bExist)
        {
            string sp = "";

            // путь файла данных для CDP
            sp = GetKeyData(ff, key);
            if (Path.IsPathRooted(sp) == false)
            {
                if (spath.Length > 0)
                    sp = spath + sp;
                else
                    sp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sp;
            }

            if (bExist && File.Exists(sp) == false)
                throw new Exception("Не найден файл '" + key + "' : " + sp);
            return sp;
        }

        /// <summary>
        /// Blocks until the CDP process exits. Its exit code is never read; success or failure is
        /// judged only by the result file that CheckResult reads afterwards.
        /// </summary>
        private void RunCDP(string sCDP, string sIni)
        {
            // запуск cdp
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo befs = new System.Diagnostics.ProcessStartInfo();
            befs.FileName = sCDP;
            befs.Arguments = "\"" + sIni + "\"";  // quoted: the path stays one argument
            befs.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            proc.StartInfo = befs;
            proc.Start();

            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Returns the first trimmed line of the result file, or an empty string if the file is
        /// missing or has zero length. AfterProcess treats any non-empty return as a CDP error.
        /// </summary>
        private string CheckResult(string sRes, int codePage)
        {
            if (File.Exists(sRes) == false)
                return "";

            StreamReader sr = null;
            String s = "";
            try
            {
                sr = new StreamReader(sRes, Encoding.GetEncoding(codePage));
                if (sr.BaseStream.Length <= 0)
                    return "";
                if (sr.Peek() > -1)
                    s = sr.ReadLine().Trim();
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                sr = null;
            }
            return s;
        }

        /// <summary>
        /// Opens an append-mode writer in an Error subfolder next to the common file. For example,
        /// D:\c\data.txt leads to D:\c\Error\data.txt. The folder is created when needed.
        /// </summary>
        private StreamWriter CreateErrorWriter(string sCom, int encCom)
        {
            string sdir = sCom;
            StreamWriter sw = null;
            sdir = Path.GetDirectoryName(sCom) + "\\Error";
            Directory.CreateDirectory(sdir);
            sdir = sdir + "\\" + Path.GetFileName(sCom);
            sw = new StreamWriter(sdir, true, Encoding.GetEncoding(encCom));
            return sw;
        }

        /// <summary>
        /// Generates a PIN for one card through HsmService, either at random or from a fixed value.
        /// The card value is the 12 characters before the last character of sdata. For example, for
        /// "1234567890123456" it is Substring(3, 12), which is "456789012345".
        /// </summary>
        private void GetPIN(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;

            SetText("> Получение ПИН", "", Color.DarkSlateBlue);

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            if (fFormat == null || ((fFormat is FindFormat) == false))
                throw new Exception("Не задан объект формата");
            FindFormat ff = (FindFormat)fFormat;

            if (sdata.Length < 13)
                throw new Exception("Неверные входные данные : " + sdata);

            // пин обрабатываемой карты
            string pin = sdata.Substring(sdata.Length - 13, 12);

            // The PIN service needs its server entry in listServers; PEK002 and PIN in that
            // entry's addData provide defaults.
            if (iCon.listServers.ContainsKey("THALES") == false)
                throw new Exception("Не найден сервер 'THALES'");
            ServerData sd = (ServerData)iCon.listServers["THALES"];

            string pv = "";
            string ai = "";
            string pe = "";

            if (sd.addData != null && sd.addData.Count > 0)
            {
                if (sd.addData.ContainsKey("PEK002"))
                    pe = sd.addData["PEK002"].Trim();
                if (sd.addData.ContainsKey("PIN"))
                    pv = sd.addData["PIN"].Trim();
            }

            bool brpin = true;

            // A random PIN is used unless RandomPIN equals FALSE (case-insensitive).
            if (ff.listKV.ContainsKey("RandomPIN") && ff.listKV["RandomPIN"].ToUpper() == "FALSE")
                brpin = false;

            // A non-empty PIN in the format overrides the server's value, and "1234" is used only
            // when both are empty.
            if (ff.listKV.ContainsKey("PIN") && ff.listKV["PIN"].Length > 0)
                pv = ff.listKV["PIN"];
            if (pv.Length <= 0)     // если в дданных запуска не задан пин, устанаблиаем пин по умолчанию
                pv = "1234";

            // A fixed PIN must consist of digits only, and the PEK002 value, taken from the format
            // if set there and from the server otherwise, must be exactly 32 characters long.
            if (brpin == false)
            {
                foreach (char ch in pv)
                {
                    if (Char.IsDigit(ch) == false)
                        throw new Exception("Неверно задан PIN");
                }

                if (ff.listKV.ContainsKey("PEK002") && ff.listKV["PEK002"].Length > 0)
                    pe = ff.listKV["PEK002"];
                if (pe.Length != 32)
                    throw new Exception("Неверная длина PEK002");

                // The length is one hex digit, so PINs of ten to twelve digits keep a 16-character
                // block.
                pv = "2" + pv.Length.ToString("X") + pv;
                // For PIN 1234 the block starts "241234" and is padded with F to
                // "241234FFFFFFFFFF". PadRight never shortens, so a PIN of 15 or more digits gives
                // a block longer than 16 characters.
                pv = pv.PadRight(16, 'F');
            }


            // Connect and Test run before generation, and Disconnect runs in finally even when
            // connecting fails. In the fixed-PIN branch ai is passed as an empty string.
            HsmService hs = new HsmService();
            try
            {
                hs.Connect(sd);
                hs.Test();

                if (brpin)
                {
                    odata = hs.GenerateRandomPIN(pin);
                }
                else
                {
                    odata = hs.GenerateExistingPIN(pin, ai, pe, pv);
                }
            }
            finally
            {
                hs.Disconnect();
            }
        }

        /// <summary>
        /// Generates a PIN through HSService, using all of sdata (at least 12 characters) as the
        /// card number. The server's addData acts as the parameter set: format values overwrite
        /// existing keys and PAN is set, and these changes remain in the shared ServerData for
        /// later calls.
        /// </summary>
        private void GetPINHS(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;

            SetText("> Получение ПИН", "", Color.DarkSlateBlue);

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            if (fFormat == null || ((fFormat is FindFormat) == false))
                throw new Exception("Не задан объект формата");
            FindFormat ff = (FindFormat)fFormat;

            if (sdata.Length < 12)
                throw new Exception("Неверные входные данные : " + sdata);

            // номер обрабатываемой карты
            string pin = sdata;

            if (iCon.listServers.ContainsKey("HS") == false)
                throw new Exception("Не найден сервер 'HS'");
            ServerData sd = (ServerData)iCon.listServers["HS"];

            bool brpin = true;

            if (ff.listKV.ContainsKey("RandomPIN") && ff.listKV["RandomPIN"].ToUpper() == "FALSE")
                brpin = false;

            // The loop runs over a copy of the keys, so assigning values inside it does not
            // disturb the dictionary's enumeration. Only keys already present in addData are taken
            // from the format.
            foreach (string s in new List<string>(sd.addData.Keys))
            {
                if (ff.listKV.ContainsKey(s))
                    sd.addData[s] = ff.listKV[s];
            }

            // номер карты
            sd.addData["PAN"] = pin;

            // The PAN has already been stored in addData, so both generation calls receive the
            // card number inside the same dictionary.
            HSService hs = new HSService();
            try
            {
                hs.Connect(sd);
                if (brpin)
                {
                    odata = hs.GenerateRandomPIN(sd.addData);
                }
                else
                {
                    odata = hs.GenerateExistingPIN(sd.addData);
                }
            }
            finally
            {
                hs.Disconnect();
            }
        }

        /// <summary>
        /// A connectivity check. It uses the HS server entry if present, or otherwise builds a
        /// ServerData from the Server/Name, Server/Adress and Server/Port nodes of nodeData. It
        /// connects and disconnects at once and returns an empty string on success.
        /// </summary>
        private void CheckHS(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = "";

            SetText("> Проверка HS", "", Color.DarkSlateBlue);

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            if (fFormat == null || ((fFormat is FindFormat) == false))
                throw new Exception("Не задан объект формата");
            FindFormat ff = (FindFormat)fFormat;

            ServerData sd = null;
            if (iCon.listServers.ContainsKey("HS"))
            {
                sd = (ServerData)iCon.listServers["HS"];
            }
            else
            {
                XmlNode xn = null;
                sd = new ServerData();
                xn = nodeData.SelectSingleNode("Server/Name");
                if (xn == null || xn.InnerText.Trim().Length <= 0)
                    throw new Exception("Не найден сервер 'HS'");
                sd.name = xn.InnerText.Trim();

                xn = nodeData.SelectSingleNode("Server/Adress");
                if (xn == null || xn.InnerText.Trim().Length <= 0)
                    throw new Exception("Не найден сервер 'HS'");
                sd.ip = xn.InnerText.Trim();

                xn = nodeData.SelectSingleNode("Server/Port");
                if (xn == null || xn.InnerText.Trim().Length <= 0)
                    throw new Exception("Не найден сервер 'HS'");
                try
                {
                    // A port that int.Parse rejects, such as text or an out-of-range number,
                    // throws with the server name in the message.
                    sd.port = int.Parse(xn.InnerText.Trim());
                }
                catch
                {
                    throw new Exception("Неверно задан порт сервера '" + sd.name + "'");
                }
            }

            foreach (string s in new List<string>(sd.addData.Keys))
            {
                if (ff.listKV.ContainsKey(s))
                    sd.addData[s] = ff.listKV[s];
            }

            HSService hs = new HSService();
            try
            {
                hs.Connect(sd);
            }
            finally
            {
                hs.Disconnect();
            }
        }

        /// <summary>
        /// Builds transport-application output from '|' fields. With exactly three fields the
        /// output is short: field 1, the record name, a tab, then field 0. With more fields the
        /// full layout reads fields up to index 6, so records of four to six fields fail on the
        /// index.
        /// </summary>
        private void TransportApplication(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            SetText("> Формирование данных транспортного приложения", "", Color.DarkSlateBlue);

            string[] ssd = sdata.Split('|');
            if (ssd.Length < 3)
                throw new Exception("Неверные входные данные : " + sdata);

            // полный вывод
            int ip = 0;
            if (ssd.Length == 3)
                ip = 1;

            string snp = "";
            string sin = "";

            // счётчик kzab + дата + счётчик по  10
            int icn = 0;
            // The counter is fetched once and cached under COUNTER, so every later call on this
            // format, including MIRPrePay, reuses the same number. A non-numeric COUNTER makes
            // Int32.Parse throw, and without COUNTER the KEYVALUE key must exist.
            if (iCon.FindFormat.listKV.ContainsKey("COUNTER"))
            {
                icn = Int32.Parse(iCon.FindFormat.listKV["COUNTER"]);
            }
            else
            {
                icn = FileCounter.GetFileCounter(iCon.FindFormat.listKV["KEYVALUE"]);
                iCon.FindFormat.listKV["COUNTER"] = icn + "";
            }
            // The counter is zero-padded to ten digits. For example, counter 42 gives
            // "kzab<yyyyMMdd>==0000000042", using the current local date.
            sin = "kzab" + DateTime.Now.ToString("yyyyMMdd") + "==" + icn.ToString("d10");


            // имя файла на запись в дата-файле
            if (ip > 0)
            {
                odata = ssd[1] + sin + "\t" + ssd[0];
            }
            // имя пакета UP + дата + _B514_ + счётчик
            else
            {
                string pf = "UP";
                // In the package name the counter is not padded. For example, counter 42 gives
                // "UP<yyyyMMdd>_B514_42".
                snp = pf + DateTime.Now.ToString("yyyyMMdd") + "_B514_" + icn;

                // выходные данные
                odata = ssd[6] + snp + "\t" + sin + "\t" + ssd[4] + "\t" + ssd[0] + "\t" + ssd[1] + "\t" + ssd[2] + "\t" + ssd[3];
            }
        }

        /// <summary>
        /// Builds Mifare map data. Field 0 is an expiry date in yyMMdd form, field 1 a deliver
        /// code, field 2 the citizen data split by iCon.delimiter, and field 4 the first output
        /// field. A privileged citizen returns only the citizen id. Otherwise a territory code is
        /// found, the map is fetched from the MIFAREMAP server, and the output is joined with '|'.
        /// </summary>
        private void GetMifareMap(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;
            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            SetText("> Запрос данных транспортного приложения", "", Color.DarkSlateBlue);

            // способ получения кода территории:
            //   TRUE - ИД гражданина
            //   FALSE - поиск по перс базе
            bool bFromID = false;
            // With FromID set to TRUE the territory comes from the first two characters of the
            // citizen id; otherwise it comes from the territory text files.
            if (nodeSettings.Attributes["FromID"] != null && nodeSettings.Attributes["FromID"].Value.Trim().ToUpper() == "TRUE")
                bFromID = true;


            string[] ssd = sdata.Split('|');
            if (ssd.Length < 5)
                throw new Exception("Неверные входные данные : " + sdata);

            string sh = "";
            CultureInfo ci = CultureInfo.InvariantCulture;
            // "20" is prefixed to the two-digit year. The date is then moved to the last day of
            // its month; for example, the 15th of a 30-day month becomes the 30th.
            DateTime dt = DateTime.ParseExact("20" + ssd[0], "yyyyMMdd", ci);
            int id = DateTime.DaysInMonth(dt.Year, dt.Month);
            if (dt.Day < id)
                dt = new DateTime(dt.Year, dt.Month, id);

            Dictionary<string, object> inputInfo = new Dictionary<string, object>();

            if (iCon.listServers.ContainsKey("MIFAREMAP") == false)
                throw new Exception("Не найден сервер 'MIFAREMAP'");
            ServerData sd = (ServerData)iCon.listServers["MIFAREMAP"];

            // кодировка данных
            int icp = 1251;
            if (iCon.FindFormat.listKV.ContainsKey("EncodingTerritoryData"))
            {
                sh = iCon.FindFormat.listKV["EncodingTerritoryData"];
                if (sh.Length > 0)
                {
                    if (int.TryParse(sh, out icp) == false || icp <= 0)
                        icp = 1251;
                }
            }

            // каталог данных
            string spt = "";
            if (iCon.FindFormat.listKV.ContainsKey("PathTerritoryData"))
                spt = iCon.FindFormat.listKV["PathTerritoryData"];
            else
                spt = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TerritoryData";
            if (spt[spt.Length - 1] == '\\')
                spt = spt.Remove(spt.Length - 1);


            string clid = "";
            // получение кода территории из персональной базы
            int icl = -1;       // флаг льготника
            int it = -1;        // код территории
            // Field 1 is the deliver code and field 2 the citizen record. icl > 0 marks a
            // privileged citizen, for whom the server request is skipped and only clid is
            // returned.
            GetMapDataText(nodeSettings, spt, icp, ssd[1], ssd[2], iCon.delimiter, bFromID, out icl, out it, out clid);
            if (icl > 0)
            {
                odata = clid;
                return;
            }


            // запрос на сервер
            if (sd.server == null)
            {
                inputInfo["SERVERURL"] = sd.ip;
                sd.server = new ComfortRide(inputInfo);
            }
            inputInfo["ENDDATE"] = dt;      // последний день месяца
            inputInfo["TERRITORY"] = it;    // код территории


            try
            {
                // загрузка базы МФЧ с ЭПМ-сервера
                sh = ((ComfortRide)sd.server).GetMifareMap(inputInfo);
                if (sh == null || sh.Length <= 0)
                    throw new Exception("Не получены данные");

                // сборка итоговой строки
                sh = GetMapOut(sh);
            }
            catch (Exception ex)
            {
                // Any failure in fetching or converting the map is rethrown with the expiry field
                // and the territory code for context.
                throw new Exception("GetMifareMap : EXDT:" + ssd[0] + " TERRITORY:" + it + " " + ex.Message);
            }

            // данные со всеми доп. полями
            odata = ssd[4] + "|" + it + "|" + dt.ToString("yyyyMMdd") + "|" + sh + "|" + clid;
            return;
        }

        /// <summary>
        /// Reads CODEL and CLID from the citizen record ci using the configured Field indexes,
        /// splitting ci by the first character of the delimiter. CODEL must be a non-negative
        /// integer. If it is positive, the method returns at once with clid. Otherwise the
        /// territory code comes from clid or from the deliver-code lookup in the territory files.
        /// </summary>
        private void GetMapDataText(
            XmlNode nodeSettings,
            string pathData,
            int codePage,
            string deliver,
            string ci,
            string delimiter,
            bool bFromClID,
            out int il,
            out int it,
            out string clid)
        {
            string sout = "";

            string sh = "";
            string sterr = "";
            string scodel = "";
            clid = "";

            StreamReader sr = null;
            string s = "";
            string[] ssd = null;

            // The territory files use fixed columns: column 0 is the deliver code and column 1 the
            // territory code.
            int ic = 0;
            int iit = 1;
            int idel = -1;
            int isd = -1;
            int idi = -1;
            it = -1;
            il = -1;
            string si = "";

            string sName = "";

            // ssd holds the citizen fields here and is reused below for the split lines of each
            // file.
            ssd = ci.Split(delimiter[0]);

            XmlNodeList xnList = null;
            XmlNode xnode = null;

            // узел таблицы
            xnList = nodeSettings.SelectNodes("Field");
            if (xnList.Count == 1)
                xnList = xnList[0].SelectNodes("Field");

            foreach (XmlNode xn in xnList)
            {
                xnode = xn.SelectSingleNode("Name");
                if (xnode == null || xnode.InnerText.Trim().Length <= 0)
                    throw new Exception("Нет элемента 'Name'");
                sName = xnode.InnerText.Trim();
                // Field names are compared case-insensitively here, unlike in GetRespDataText.
                if (sName.ToUpper() == "CODEL")
                {
                    xnode = xn.SelectSingleNode("Index");
                    if (xnode == null || xnode.InnerText.Trim().Length <= 0)
                        throw new Exception("Нет элемента 'Index' для поля '" + sName + "'");
                    si = xnode.InnerText.Trim();

                    if (int.TryParse(si, out idi) == false || idi < 0)
                        throw new Exception("Неверный индекс для поля '" + sName + "'");
                    // проверка на превышение количества полей
                    if (idi >= ssd.Length)
                        throw new Exception("Неверные данные гражданина : количество полей");
                    // поиск
                    scodel = ssd[idi].Trim();
                    if (int.TryParse(scodel, out il) == false || il < 0)
                        throw new Exception("Неверное значение для поля '" + sName + "' : " + scodel);
                }
                else if (sName.ToUpper() == "CLID")
                {
                    xnode = xn.SelectSingleNode("Index");
                    if (xnode == null || xnode.InnerText.Trim().Length <= 0)
                        throw new Exception("Нет элемента 'Index' для поля '" + sName + "'");
                    si = xnode.InnerText.Trim();

                    if (int.TryParse(si, out idi) == false || idi < 0)
                        throw new Exception("Неверный индекс для поля '" + sName + "'");
                    // проверка на превышение количества полей
                    if (idi >= ssd.Length)
                        throw new Exception("Неверные данные гражданина : количество полей");
                    // поиск
                    clid = ssd[idi].Trim();
                    if (clid.Length <= 0)
                        throw new Exception("Неверное значение для поля '" + sName + "' : " + clid);
                }
            }

            // есть ли признак льготника в данных гражданина
            if (il < 0)
                throw new Exception("Не найден признак льготника");

            // If no CODEL field is configured, il stays -1 and the check just above throws. A
            // positive CODEL needs only a non-empty CLID and skips the territory search.
            if (il > 0)
            {
                if (clid.Length <= 0)
                    throw new Exception("Не найден идентификатор гражданина");
                return;
            }


            // способ получения кода территории
            if (bFromClID)
            {
                if (clid.Length <= 0)
                    throw new Exception("Не найден идентификатор гражданина");
                // clid must be longer than 11 characters, so cutting 9 characters always leaves at
                // least 3. The territory is the first two characters of clid; for example,
                // "421234567890123" gives 42.
                if (clid.Length <= 11)
                    throw new Exception("Невозможно выделить код территории из идентификатора гражданина : " + clid);

                // выделяем код территории из clid
                sh = clid.Substring(0, clid.Length - 9);
                sh = sh.Substring(0, 2);
                if (int.TryParse(sh, out it) == false || it < 0)
                    throw new Exception("Неверное значение для кода территории из идентификатора гражданина : " + sh);
            }
            else
            {
                // The deliver code must parse as a non-negative integer before any file is opened.
                if (int.TryParse(deliver, out isd) == false || isd < 0)
                    throw new Exception("Неверное значение для 'DELIVER' : " + deliver);

                // поиск файлов
                bool bOk = false;
                // The file loop works as in GetRespDataText: files are read in enumeration order,
                // lines not starting with a digit are skipped, the first match wins, and errors
                // are collected per file in sout.
                string[] ss = Directory.GetFiles(pathData, "*.txt");
                foreach (string sfile in ss)
                {
                    if (bOk == true)
                        break;
                    sr = null;
                    try
                    {
                        sr = new StreamReader(sfile, Encoding.GetEncoding(codePage));
                        // чтение строк
                        if (sr.BaseStream.Length <= 0)
                            continue;

                        while (sr.Peek() > -1)
                        {
                            s = sr.ReadLine().Trim();
                            if (s.Length <= 0 || Char.IsDigit(s[0]) == false)
                                continue;

                            ssd = s.Split('\t');
                            // проверка на превышение количества полей
                            if (ic >= ssd.Length)
                                throw new Exception("Неверный формат файла : количество полей");
                            // сравнить код территории
                            sh = ssd[ic].Trim();
                            sh = sh.Replace(" ", "");
                            // The codes are compared as integers, so "007" in the file matches a
                            // deliver code of 7.
                            if (int.TryParse(sh, out idel) && idel >= 0 && idel == isd)
                            {
                                // проверка на превышение количества полей
                                if (iit >= ssd.Length)
                                    throw new Exception("Неверный формат файла : количество полей");
                                // получить код территории
                                sterr = ssd[iit].Trim();
                                if (int.TryParse(sterr, out it) == false || it < 0)
                                    throw new Exception("Неверное значение для 'TERRITORY' : " + sterr);
                                bOk = true;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (sout.Length > 0)
                            sout += "#";
                        sout += ex.Message;
                    }
                    finally
                    {
                        if (sr != null)
                            sr.Close();
                        sr = null;
                    }
                }
            }

            // Reaching this point without a territory code means no file line matched. The message
            // carries the inputs and any per-file errors.
            string smes = "";
            if (il < 0)
                smes += "Не получен код льготника. ";
            if (it < 0)
                smes += "Не получен код территории. ";
            if (smes.Length > 0)
            {
                smes += "DELIVER:" + deliver + " TERRITORY:" + sterr + " CODEL:" + scodel;
                throw new Exception(smes + ((sout.Length > 0) ? " : " + sout + " " : " "));
            }
        }

        /// <summary>
        /// Converts the server's XML into one string for the card. For each block element it
        /// appends s as two or more uppercase hex digits, then b in the same way, then the
        /// 32-character data attribute. For example, s=5 and b=2 give "0502" followed by the data.
        /// Values above 255 produce more than two digits, and negative values produce eight.
        /// </summary>
        private string GetMapOut(string sxml)
        {
            // преобразовать в строку для записи в карту
            string sout = "";
            XmlDocument doc = new XmlDocument();
            // With a null resolver, LoadXml does not fetch external DTDs or entities named in the
            // server's text.
            doc.XmlResolver = null;
            doc.LoadXml(sxml);
            int x = 0;
            string s = "";
            XmlAttribute at = null;
            XmlNodeList xnList = doc.DocumentElement.SelectNodes("block");
            if (xnList.Count <= 0)
                throw new Exception("Неверный формат xml : не найдены элементы 'block' (" + sxml + ")");
            foreach (XmlNode xnode in xnList)
            {
                at = xnode.Attributes["s"];
                if (at == null || (s = at.Value.Trim()).Length <= 0)
                    throw new Exception("Неверный формат xml : не найден атрибут 's' (" + sxml + ")");
                if (int.TryParse(s, out x) == false)
                    throw new Exception("Неверное значение атрибута 's' : " + s);
                // переводим в шестнадцатиричный формат (не менее 2 символов)
                sout += String.Format("{0:X2}", x);

                at = xnode.Attributes["b"];
                if (at == null || (s = at.Value.Trim()).Length <= 0)
                    throw new Exception("Неверный формат xml : не найден атрибут 'b' (" + sxml + ")");
                if (int.TryParse(s, out x) == false)
                    throw new Exception("Неверное значение атрибута 'b' : " + s);
                // переводим в шестнадцатиричный формат (не менее 2 символов)
                sout += String.Format("{0:X2}", x);

                at = xnode.Attributes["data"];
                if (at == null || (s = at.Value.Trim()).Length <= 0)
                    throw new Exception("Неверный формат xml : не найден атрибут 'data' (" + sxml + ")");
                // Only the length of data is checked; its characters are copied as they are.
                if (s.Length != 32)
                    throw new Exception("Неверная длина атрибута 'data' : " + s);

                sout += s;
            }

            return sout;
        }

        /// <summary>
        /// A variant of GetMifareMap. A territory code in field 2 is used directly; otherwise it is
        /// looked up from the deliver code in field 1. The territory, the end-of-month date and the
        /// map are stored in listKV, and the three are also returned tab-separated.
        /// </summary>
        private void GetMifareMapT(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;
            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            SetText("> Запрос данных транспортного приложения", "", Color.DarkSlateBlue);

            string[] ssd = sdata.Split('|');
            if (ssd.Length < 2)
                throw new Exception("Неверные входные данные : " + sdata);

            string sh = "";
            CultureInfo ci = CultureInfo.InvariantCulture;
            // As in GetMifareMap, the yyMMdd expiry is moved to the last day of its month.
            DateTime dt = DateTime.ParseExact("20" + ssd[0], "yyyyMMdd", ci);
            int id = DateTime.DaysInMonth(dt.Year, dt.Month);
            if (dt.Day < id)
                dt = new DateTime(dt.Year, dt.Month, id);


            Dictionary<string, object> inputInfo = new Dictionary<string, object>();

            if (iCon.listServers.ContainsKey("MIFAREMAP") == false)
                throw new Exception("Не найден сервер 'MIFAREMAP'");
            ServerData sd = (ServerData)iCon.listServers["MIFAREMAP"];

            // кодировка данных
            int icp = 1251;
            if (iCon.FindFormat.listKV.ContainsKey("EncodingTerritoryData"))
            {
                sh = iCon.FindFormat.listKV["EncodingTerritoryData"];
                if (sh.Length > 0)
                {
                    if (int.TryParse(sh, out icp) == false || icp <= 0)
                        icp = 1251;
                }
            }

            // каталог данных
            string spt = "";
            if (iCon.FindFormat.listKV.ContainsKey("PathTerritoryData"))
                spt = iCon.FindFormat.listKV["PathTerritoryData"];
            else
                spt = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TerritoryData";
            if (spt[spt.Length - 1] == '\\')
                spt = spt.Remove(spt.Length - 1);


            int it = -1;        // код территории
            if (ssd.Length > 2)
            {
                // An explicit territory must be a non-negative integer; a bad value throws with
                // the original text.
                if (int.TryParse(ssd[2], out it) == false || it < 0)
                    throw new Exception("Неверное значение для 'TERRITORY' : " + ssd[2]);
                if (it < 0)
                    throw new Exception("Неверное значение для 'TERRITORY' : " + ssd[2]);
            }
            else
                GetMapDataTextT(nodeSettings, spt, icp, ssd[1], out it);


            // запрос на сервер
            if (sd.server == null)
            {
                inputInfo["SERVERURL"] = sd.ip;
                sd.server = new ComfortRide(inputInfo);
            }
            inputInfo["ENDDATE"] = dt;      // последний день месяца
            inputInfo["TERRITORY"] = it;    // код территории


            try
            {
                // загрузка базы МФЧ с ЭПМ-сервера
                sh = ((ComfortRide)sd.server).GetMifareMap(inputInfo);
                if (sh == null || sh.Length <= 0)
                    throw new Exception("Не получены данные");

                // сборка итоговой строки
                sh = GetMapOut(sh);
            }
            catch (Exception ex)
            {
                throw new Exception("GetMifareMap : EXDT:" + ssd[0] + " TERRITORY:" + it + " " + ex.Message);
            }

            // These keys let later actions on the same format reuse the territory, expiry and map
            // without another server call.
            iCon.FindFormat.listKV["TERRITORY"] = it+"";
            iCon.FindFormat.listKV["EXDT"] = dt.ToString("yyyyMMdd");
            iCon.FindFormat.listKV["MIFAREMAP"] = sh;

            // данные со всеми доп. полями
            odata = it + "\t" + dt.ToString("yyyyMMdd") + "\t" + sh;
        }

        /// <summary>
        /// Looks up the territory code for a deliver code in the *.txt files of pathData, using the
        /// same fixed columns 0 and 1 and the same per-file error collection as GetMapDataText.
        /// </summary>
        private void GetMapDataTextT(
            XmlNode nodeSettings,
            string pathData,
            int codePage,
            string deliver,
            out int it)
        {
            string sout = "";

            string sh = "";
            string sterr = "";

            StreamReader sr = null;
            string s = "";
            string[] ssd = null;

            int ic = 0;
            int iit = 1;
            int idel = -1;
            int isd = -1;
            it = -1;


            // The deliver code is validated before any file is opened.
            if (int.TryParse(deliver, out isd) == false || isd < 0)
                throw new Exception("Неверное значение для 'DELIVER' : " + deliver);

            // поиск файлов
            bool bOk = false;
            string[] ss = Directory.GetFiles(pathData, "*.txt");
            foreach (string sfile in ss)
            {
                if (bOk == true)
                    break;
                sr = null;
                try
                {
                    sr = new StreamReader(sfile, Encoding.GetEncoding(codePage));
                    // чтение строк
                    if (sr.BaseStream.Length <= 0)
                        continue;

                    while (sr.Peek() > -1)
                    {
                        s = sr.ReadLine().Trim();
                        if (s.Length <= 0 || Char.IsDigit(s[0]) == false)
                            continue;

                        ssd = s.Split('\t');
                        // проверка на превышение количества полей
                        if (ic >= ssd.Length)
                            throw new Exception("Неверный формат файла : количество полей");
                        // сравнить код территории
                        sh = ssd[ic].Trim();
                        sh = sh.Replace(" ", "");
                        // Codes are compared as integers, so leading zeros in the file do not
                        // prevent a match.
                        if (int.TryParse(sh, out idel) && idel >= 0 && idel == isd)
                        {
                            // проверка на превышение количества полей
                            if (iit >= ssd.Length)
                                throw new Exception("Неверный формат файла : количество полей");
                            // получить код территории
                            sterr = ssd[iit].Trim();
                            if (int.TryParse(sterr, out it) == false || it < 0)
                                throw new Exception("Неверное значение для 'TERRITORY' : " + sterr);
                            bOk = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (sout.Length > 0)
                        sout += "#";
                    sout += ex.Message;
                }
                finally
                {
                    if (sr != null)
                        sr.Close();
                    sr = null;
                }
            }

            // If the territory is still -1, no line matched; the message includes the deliver code
            // and the errors collected from failed files.
            string smes = "";
            if (it < 0)
                smes += "Не получен код территории. ";
            if (smes.Length > 0)
            {
                smes += "DELIVER:" + deliver + " TERRITORY:" + sterr;
                throw new Exception(smes + ((sout.Length > 0) ? " : " + sout + " " : " "));
            }
        }

        /// <summary>
        /// Builds a prepaid-card record name: "z", the current date, "==", and the ten-digit
        /// counter. It is returned as field 0 + name + tab + field 1. The counter shares the
        /// COUNTER key with TransportApplication, so both actions on one format get the same
        /// number.
        /// </summary>
        private void MIRPrePay(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object odata)
        {
            odata = null;

            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputConvert) == false)
                throw new Exception("Не задан объект конвертации");
            InputConvert iCon = (InputConvert)inputConvert;

            SetText("> Формирование данных 'МИР предоплаченная'", "", Color.DarkSlateBlue);

            string[] ssd = sdata.Split('|');
            if (ssd.Length < 2)
                throw new Exception("Неверные входные данные : " + sdata);

            string snp = "";
            int icn = 0;
            if (iCon.FindFormat.listKV.ContainsKey("COUNTER"))
            {
                icn = Int32.Parse(iCon.FindFormat.listKV["COUNTER"]);
            }
            else
            {
                icn = FileCounter.GetFileCounter(iCon.FindFormat.listKV["KEYVALUE"]);
                iCon.FindFormat.listKV["COUNTER"] = icn + "";
            }
            snp = "z" + DateTime.Now.ToString("yyyyMMdd") + "==" + icn.ToString("d10");

            // выходные данные
            odata = ssd[0] + snp + "\t" + ssd[1];
        }

        /// <summary>
        /// Post-batch step. inputConvert must be an InputWhile and fFormat a dictionary, which
        /// receives an EXLOGFILES list of the ExLog common files written. Phase one merges ExLog
        /// files into their common files. Phase two, for each converter, runs CDP and merges its
        /// data, PIN and result files into the common files. The finally block commits or rolls
        /// back the files of every converter together.
        /// </summary>
        private void AfterProcess(String sdata, XmlNode nodeData, XmlNode nodeSettings, Object inputConvert, Object fFormat, out Object data)
        {
            data = null;
            if (nodeData == null)
                throw new Exception("Нет данных конвертации");

            if (inputConvert == null || (inputConvert is InputWhile) == false)
                throw new Exception("Не задан объект конвертации");
            InputWhile iwf = (InputWhile)inputConvert;

            if (fFormat == null || (fFormat is Dictionary<string, object>) == false)
                throw new Exception("Не задан объект параметров");
            Dictionary<string, object> dic = (Dictionary<string, object>)fFormat;

            List<string> lstRes = new List<string>();
            // The list goes into the caller's dictionary before any work, so the caller sees every
            // file that was added, even after a failure.
            dic["EXLOGFILES"] = lstRes;

            // получить настройки доступа к CDP
            string sCDP = "";       // полный путь к cdp
            string perrPath = "";   // Каталог для выходных данных CDP.
            string pathIni = "";
            string pathOut = "";    // файлы персонализации
            ParseSettings(nodeData, out sCDP, out perrPath, out pathIni, out pathOut);

            int iLimit = Int32.MaxValue;
            string slimit = "";
            string s = "";
            // The default part separator. For example, a common data.txt with a limit of 1000 and
            // 2500 records is written as data.txt, data_001.txt and data_002.txt.
            string sCDelimiter = "_";

            // признак всех обработанных файлов
            bool bOkAll = true;

            InputWhile.DataFileStream dfs = null;

            // обработка файлов пар
            // проход по всему списку пар (иначе при ошибке, все остальные пары будут уничтожены)
            CDPObject cdpObj = null;
            // Any exception clears bOkAll and is rethrown, so the finally rolls back every
            // converter's files, not only the one that failed.
            try
            {
                // 1. в начале обработка дополнительных логов, объединение файлов данных
                string sExLogFieldsDelimiter = "\t";

                int[] lExLogSortFields = null;
                int[] lExLogFields = null;

                List<CDPObject> lstCommon = new List<CDPObject>();
                List<CDPObject> lstData = new List<CDPObject>();

                int iFStartCount = 0;
                int iFEndCount = 0;

                List<string> lstPrFiles = new List<string>();

                // Phase one works on the extra logs: each ExLog file that has a common target is
                // merged once into that target.
                foreach (InputWhile.ParseData pd2 in iwf.listConverters.Values)        // обработка файла пар
                {
                    // An ExLog stream that wrote nothing is closed and its file deleted, and that
                    // converter skips the merge.
                    if (InputWhile.ParseData.listFilesExLog.ContainsKey(pd2.sFileNameExLog))
                    {
                        dfs = InputWhile.ParseData.listFilesExLog[pd2.sFileNameExLog];
                        if (dfs.lenFileOut <= 0)
                        {
                            // закрыть файлы и удалить
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                dfs.swWriteLine.Close();
                            }
                            dfs.swWriteLine = null;
                            File.Delete(pd2.sFileNameExLog);
                            continue;
                        }
                    }

                    // lstPrFiles ensures that an ExLog file shared by several converters is merged
                    // only once, using the settings of the first converter that reaches it.
                    if (pd2.sFileNameExLogCommon.Length > 0)
                    {
                        if (lstPrFiles.Contains(pd2.sFileNameExLog) == false)
                        {
                            // новый общий файл
                            lstPrFiles.Add(pd2.sFileNameExLog);

                            lstCommon.Clear();
                            lstData.Clear();
                            lExLogFields = null;
                            lExLogSortFields = null;

                            // The delimiter defaults to a tab; the literal two-character text \t
                            // in the setting is turned into a real tab. Only its first character
                            // is used later.
                            if (pd2.ic.FindFormat.listKV.ContainsKey("ExLogDelimiter") && pd2.ic.FindFormat.listKV["ExLogDelimiter"].Trim().Length > 0)
                                sExLogFieldsDelimiter = pd2.ic.FindFormat.listKV["ExLogDelimiter"].Trim();
                            sExLogFieldsDelimiter = sExLogFieldsDelimiter.Replace("\\t", "\t");

                            // Both index lists are required and must parse as comma-separated
                            // integers; they drive the UID matching and the sort below.
                            if (pd2.ic.FindFormat.listKV.ContainsKey("ExLogSortFieldsIndex") == false)
                                throw new Exception("Не заданы индексы полей для сортировки ExLog");
                            s = pd2.ic.FindFormat.listKV["ExLogSortFieldsIndex"];
                            if (s.Length <= 0)
                                throw new Exception("Не заданы индексы полей для сортировки ExLog");
                            string[] sind = s.Split(',');
                            lExLogSortFields = new int[sind.Length];
                            for (int ix = 0; ix < sind.Length; ix++)
                            {
                                if (int.TryParse(sind[ix], out lExLogSortFields[ix]) == false)
                                    throw new Exception("Неверно задан индекс поля для сортировки ExLog : " + sind[ix]);
                            }

                            if (pd2.ic.FindFormat.listKV.ContainsKey("ExLogUIDFieldsIndex") == false)
                                throw new Exception("Не заданы индексы полей для проверки уникальности ExLog");
                            s = pd2.ic.FindFormat.listKV["ExLogUIDFieldsIndex"];
                            if (s.Length <= 0)
                                throw new Exception("Не заданы индексы полей для проверки уникальности ExLog");
                            sind = s.Split(',');
                            lExLogFields = new int[sind.Length];
                            for (int ix = 0; ix < sind.Length; ix++)
                            {
                                if (int.TryParse(sind[ix], out lExLogFields[ix]) == false)
                                    throw new Exception("Неверно задан индекс поля для проверки уникальности ExLog : " + sind[ix]);
                            }

                            if (pd2.sFileNameExLog.Length > 0 && pd2.sFileNameExLogCommon.Length > 0)
                            {
                                // читаем общий файл
                                SetText("Обработка файла " + pd2.sFileNameExLog, "", null);
                                // ReadFile with bFirst true creates one record per line with the
                                // line in sData. ReadFiles reads the common file plus its numbered
                                // parts.
                                ReadFile(pd2.sFileNameExLog, pd2.iEncodingExLog, lstCommon, TypeCDPData.Emb, TypeCDPData.Emb, TypeCDPData.Emb, true);
                                ReadFiles(pd2.sFileNameExLogCommon, pd2.iEncodingExLogCommon, lstData, TypeCDPData.Emb, TypeCDPData.Emb, TypeCDPData.Emb, "");
                            }

                            // The first line of each list is set aside as a header. lstData is
                            // checked second, so when the common file has a header it wins over
                            // the new file's header.
                            if (lstCommon.Count > 0)
                            {
                                cdpObj = lstCommon[0];
                                lstCommon.Remove(lstCommon[0]);
                            }
                            if (lstData.Count > 0)
                            {
                                cdpObj = lstData[0];    // first only
                                lstData.Remove(lstData[0]);
                            }

                            // новые данные в общие данные
                            for (int ix = 0; ix < lstCommon.Count; ix++)
                            {
                                // Each new record is passed to RemoveCDPObject together with the
                                // UID indexes before it is appended, so only records already in
                                // the common data are compared.
                                if (lstCommon[ix] != null)
                                {
                                    //Remove same data
                                    if (lExLogFields != null)
                                        lstData.RemoveCDPObject(lstCommon[ix], lExLogFields, sExLogFieldsDelimiter[0]);
                                    lstData.Add(lstCommon[ix]);
                                }
                            }
                            lstCommon.Clear();
                            // сортировка
                            IdxComparer icpr = new IdxComparer(lExLogSortFields, sExLogFieldsDelimiter[0]);
                            lstData.Sort(icpr);

                            int kk = 0;
                            //  новый счётчик в сортированных данных
                            for (int i = 0; i < lstData.Count; i++)
                            {
                                // The text before the first delimiter is replaced by the record's
                                // 1-based position after sorting. For example, "17\tA" at position
                                // 0 becomes "1\tA". A line with no delimiter is left as it is.
                                kk = lstData[i].sData.IndexOf(sExLogFieldsDelimiter[0]);
                                if (kk >= 0)
                                {
                                    lstData[i].sData = (i + 1) + lstData[i].sData.Substring(kk);
                                }
                            }

                            // загрузка данных в headers (первую запись)
                            if (cdpObj != null)
                                lstData.Insert(0, cdpObj);

                            // Создание выходного общего файла 
                            SaveCommon(pd2.sFileNameExLogCommon, pd2.iEncodingExLogCommon, lstData, TypeCDPData.Emb, "", Int32.MaxValue);

                            if (lstRes.Contains(pd2.sFileNameExLogCommon) == false)
                            {
                                // добавить файл в список ответа
                                lstRes.Add(pd2.sFileNameExLogCommon);
                            }
                        }
                    }
                }

                lstCommon.Clear();
                lstData.Clear();
                lExLogFields = null;
                lExLogSortFields = null;

                // Phase two: for each converter, CDP runs and then its output is merged into the
                // common files.
                foreach (InputWhile.ParseData pd in iwf.listConverters.Values)        // обработка файла пар
                {
                    // An output stream that wrote nothing is closed and deleted, and no CDP run is
                    // made for that converter.
                    if (InputWhile.ParseData.listFilesOut.ContainsKey(pd.fileOut))
                    {
                        dfs = InputWhile.ParseData.listFilesOut[pd.fileOut];
                        if (dfs.lenFileOut <= 0)
                        {

                            // закрыть файлы и удалить
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                dfs.swWriteLine.Close();
                            }
                            dfs.swWriteLine = null;
                            File.Delete(pd.fileOut);
                            continue;
                        }
                    }

                    if (pd.fileOutCDP.Length > 0)
                    {
                        // The converter's output is copied to where CDP expects its input, and the
                        // copy is deleted after merging.
                        File.Copy(pd.fileOut, pd.fileOutCDP, true);
                    }

                    // формирование ini файла
                    string sIni = GetFileKeyData(pd.ic.FindFormat, "Ini", pathIni, true);

                    if (pd.sFileResult.Length <= 0)
                        throw new Exception("Не задан файл результата от CDP");

                    // удаление старого результата
                    try
                    {
                        // The old result file is removed first so that a stale file cannot be
                        // mistaken for this run's error report. A failed delete is ignored.
                        File.Delete(pd.sFileResult);
                    }
                    catch
                    {
                    }

                    SetText("--> Запуск CDP\r\n" + sCDP + "\r\n" + sIni, "", Color.CadetBlue);

                    // запуск cdp
                    RunCDP(sCDP, sIni);

                    // проверка результата
                    s = CheckResult(pd.sFileResult, pd.iEncodingResult);
                    // Any text in the result file counts as a CDP error and aborts the whole
                    // batch.
                    if (s.Length > 0)
                        throw new Exception("Возврат CDP : " + s);

                    // чтение настроек доп., общего лога
                    iLimit = Int32.MaxValue;
                    // CommonLimit is read from external data. If it is missing or not an integer,
                    // the common files are not split.
                    try
                    {
                        slimit = GetKeyData(pd.ic.FindFormat, "CommonLimit");
                        iLimit = Int32.Parse(slimit);
                    }
                    catch
                    {
                        iLimit = Int32.MaxValue;
                    }
                    // If CommonDelimiter is set, it replaces the "_" part separator for this and
                    // later converters.
                    if (pd.ic.FindFormat.listKV.ContainsKey("CommonDelimiter"))
                        sCDelimiter = pd.ic.FindFormat.listKV["CommonDelimiter"];

                    // чтение данных результата


                    EventRecordStatus erStat = null;
                    int[] idxSort = null;
                    int[] idxKey = null;
                    TypeCDPData typeCDPSource = TypeCDPData.None;
                    TypeCDPData typeCDPSort = TypeCDPData.None;
                    lstCommon.Clear();
                    lstData.Clear();
                    // ChangeStatus - смена статуса; StatusData - источник данных для статуса (Emb - Data, PIN - pin, Proc - Result) 
                    if (pd.ic.FindFormat.listKV.ContainsKey("ChangeStatus"))
                    {
                        // Status changes run only when ChangeStatus is set. StatusData selects
                        // which line of each record the callback receives: PIN, PROC or, by
                        // default, the data line.
                        erStat = new EventRecordStatus(Record_onEventSetStatus);
                        typeCDPSource = TypeCDPData.Emb;
                        if (pd.ic.FindFormat.listKV.ContainsKey("StatusData"))
                        {
                            s = pd.ic.FindFormat.listKV["StatusData"].ToUpper();
                            if (s == "PIN")
                                typeCDPSource = TypeCDPData.Pin;
                            else if (s == "PROC")
                                typeCDPSource = TypeCDPData.Proc;
                        }
                    }
                    // SortData (TRUE,FALSE)
                    if (pd.ic.FindFormat.listKV.ContainsKey("SortData") && pd.ic.FindFormat.listKV["SortData"].ToUpper() == "TRUE")
                    {
                        // Put Data source is PIN? or Emb?
                        typeCDPSort = TypeCDPData.Emb;
                        // Sorting switches on the merged path below. SortFileSource is stored on
                        // each record (default: the data line), and SortFieldsIndex must list the
                        // integer field indexes.
                        if (pd.ic.FindFormat.listKV.ContainsKey("SortFileSource"))
                        {
                            s = pd.ic.FindFormat.listKV["SortFileSource"].ToUpper();
                            if (s == "PIN")
                                typeCDPSort = TypeCDPData.Pin;
                            else if (s == "PROC")
                                typeCDPSort = TypeCDPData.Proc;
                        }

                        // Indexes for sorting
                        if (pd.ic.FindFormat.listKV.ContainsKey("SortFieldsIndex") == false)
                            throw new Exception("Не заданы индексы полей для сортировки");
                        s = pd.ic.FindFormat.listKV["SortFieldsIndex"];
                        if (s.Length <= 0)
                            throw new Exception("Не заданы индексы полей для сортировки");
                        string[] sind = s.Split(',');
                        idxSort = new int[sind.Length];
                        for (int ix = 0; ix < sind.Length; ix++)
                        {
                            if (int.TryParse(sind[ix], out idxSort[ix]) == false)
                                throw new Exception("Неверно задан индекс поля для сортировки : " + sind[ix]);
                        }
                    }
                    // UIDFieldsIndex
                    if (pd.ic.FindFormat.listKV.ContainsKey("UIDFieldsIndex"))
                    {
                        // UIDFieldsIndex is optional, but when present it must be non-empty and
                        // all integers.
                        s = pd.ic.FindFormat.listKV["UIDFieldsIndex"];
                        if (s.Length <= 0)
                            throw new Exception("Не заданы индексы полей для проверки уникальности");
                        string[] sind = s.Split(',');
                        idxKey = new int[sind.Length];
                        for (int ix = 0; ix < sind.Length; ix++)
                        {
                            if (int.TryParse(sind[ix], out idxKey[ix]) == false)
                                throw new Exception("Неверно задан индекс поля для проверки уникальности : " + sind[ix]);
                        }
                    }


                    // With sorting, the data, PIN and result files go into one list of records by
                    // line index, so line k of each file belongs to record k and the files stay
                    // aligned through dedupe and sort.
                    if (typeCDPSort != TypeCDPData.None)
                    {
                        if (pd.sFileNameData.Length > 0 && pd.sFileNameDataCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNameData, "", null);
                            // The data file creates the records. The PIN and result files create
                            // records only if the list is still empty, and otherwise fill the
                            // existing records by position.
                            ReadFile(pd.sFileNameData, pd.iEncodingData, lstData, TypeCDPData.Emb, typeCDPSource, typeCDPSort, true);
                            // читаем общие файлы
                            ReadFiles(pd.sFileNameDataCommon, pd.iEncodingDataCommon, lstCommon, TypeCDPData.Emb, typeCDPSource, typeCDPSort, sCDelimiter);
                        }

                        if (pd.sFileNamePin.Length > 0 && pd.sFileNamePinCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNamePin, "", null);
                            // исправление ошибки при распаковке без сохранения сцепки данных (Pin при первой обработке новых данных)
                            ReadFile(pd.sFileNamePin, pd.iEncodingPin, lstData, TypeCDPData.Pin, typeCDPSource, typeCDPSort, lstData.Count > 0 ? false : true);
                            // читаем общие файлы
                            ReadFiles(pd.sFileNamePinCommon, pd.iEncodingPinCommon, lstCommon, TypeCDPData.Pin, typeCDPSource, typeCDPSort, sCDelimiter);
                        }

                        if (pd.sFileNameProc.Length > 0 && pd.sFileNameProcCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNameProc, "", null);
                            // исправление ошибки при распаковке без сохранения сцепки данных (Pin при первой обработке новых данных)
                            ReadFile(pd.sFileNameProc, pd.iEncodingProc, lstData, TypeCDPData.Proc, typeCDPSource, typeCDPSort, lstData.Count > 0 ? false : true);
                            // читаем общие файлы
                            ReadFiles(pd.sFileNameProcCommon, pd.iEncodingProcCommon, lstCommon, TypeCDPData.Proc, typeCDPSource, typeCDPSort, sCDelimiter);
                        }

                        // typeCDPSource is set only when ChangeStatus is configured, so status
                        // changes run only in that case.
                        if (typeCDPSource != TypeCDPData.None)
                        {
                            if (pd.ic.listServers.ContainsKey("CITIZENINFO") == false)
                                throw new Exception("Не найден сервер 'CITIZENINFO'");
                            ServerData sd = (ServerData)pd.ic.listServers["CITIZENINFO"];
                            // Clearing the cached client makes Record_onEventSetStatus rebuild it
                            // with the current converter's credentials on its first call.
                            sd.server = null;

                            ChangeStatus(lstData, erStat, pd);
                        }

                        // The report compares the records read with the records that survived the
                        // status change, since failed ones were set to null.
                        iFStartCount = lstData.Count;
                        iFEndCount = 0;
                        // новый общий файл с ограничением количества записей
                        for (int i = 0; i < lstData.Count; i++)
                        {
                            // Records that failed the status change are skipped. With UID indexes,
                            // each survivor is passed to RemoveCDPObject against the common list
                            // before it is appended.
                            if (lstData[i] != null)
                            {
                                //Remove same data
                                if (idxKey != null)
                                    lstCommon.RemoveCDPObject(lstData[i], idxKey, pd.ic.delimiter[0]);
                                lstCommon.Add(lstData[i]);
                                iFEndCount++;
                            }
                        }
                        lstData.Clear();

                        // сортировка
                        if (typeCDPSort != TypeCDPData.None)
                        {
                            IdxComparer icpr = new IdxComparer(idxSort, pd.ic.delimiter[0]);
                            lstCommon.Sort(icpr);
                        }

                        // разбивка на файлы res лимита и запись файлов данных
                        SaveCommon(lstCommon, pd, sCDelimiter, iLimit);
                    }
                    else
                    {
                        // Without sorting, each file type is handled separately: its new lines are
                        // appended after the existing common lines and saved on their own.
                        iFStartCount = 0;
                        iFEndCount = 0;

                        // разбивка на файлы res лимита и запись файлов данных
                        lstData.Clear();
                        lstCommon.Clear();

                        if (pd.sFileNameData.Length > 0 && pd.sFileNameDataCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNameData, "", null);
                            ReadFile(pd.sFileNameData, pd.iEncodingData, lstData, TypeCDPData.Emb, typeCDPSource, typeCDPSort, true);
                            // читаем общие файлы
                            ReadFiles(pd.sFileNameDataCommon, pd.iEncodingDataCommon, lstCommon, TypeCDPData.Emb, typeCDPSource, typeCDPSort, sCDelimiter);

                            if (lstData.Count > 0 && iFStartCount <= 0)
                            {
                                // The counts come from the first file type that had any lines, and
                                // nothing is filtered here, so start and end are equal.
                                iFStartCount = lstData.Count;
                                iFEndCount = lstData.Count;
                            }

                            // новый общий файл с ограничением количества записей
                            for (int i = 0; i < lstData.Count; i++)
                                lstCommon.Add(lstData[i]);
                            // разбивка на файлы res лимита и запись файлов данных
                            SaveCommon(pd.sFileNameDataCommon, pd.iEncodingDataCommon, lstCommon, TypeCDPData.Emb, sCDelimiter, iLimit);
                        }

                        if (pd.sFileNamePin.Length > 0 && pd.sFileNamePinCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNamePin, "", null);
                            lstData.Clear();
                            ReadFile(pd.sFileNamePin, pd.iEncodingPin, lstData, TypeCDPData.Pin, typeCDPSource, typeCDPSort, true);
                            // читаем общие файлы
                            lstCommon.Clear();
                            ReadFiles(pd.sFileNamePinCommon, pd.iEncodingPinCommon, lstCommon, TypeCDPData.Pin, typeCDPSource, typeCDPSort, sCDelimiter);

                            if (lstData.Count > 0 && iFStartCount <= 0)
                            {
                                iFStartCount = lstData.Count;
                                iFEndCount = lstData.Count;
                            }

                            // новый общий файл с ограничением количества записей
                            for (int i = 0; i < lstData.Count; i++)
                                lstCommon.Add(lstData[i]);
                            // разбивка на файлы res лимита и запись файлов данных
                            SaveCommon(pd.sFileNamePinCommon, pd.iEncodingPinCommon, lstCommon, TypeCDPData.Pin, sCDelimiter, iLimit);
                        }

                        if (pd.sFileNameProc.Length > 0 && pd.sFileNameProcCommon.Length > 0)
                        {
                            // читаем обрабатываемый файл
                            SetText("Обработка файла " + pd.sFileNameProc, "", null);
                            lstData.Clear();
                            ReadFile(pd.sFileNameProc, pd.iEncodingProc, lstData, TypeCDPData.Proc, typeCDPSource, typeCDPSort, true);
                            // читаем общие файлы
                            lstCommon.Clear();
                            ReadFiles(pd.sFileNameProcCommon, pd.iEncodingProcCommon, lstCommon, TypeCDPData.Proc, typeCDPSource, typeCDPSort, sCDelimiter);

                            if (lstData.Count > 0 && iFStartCount <= 0)
                            {
                                iFStartCount = lstData.Count;
                                iFEndCount = lstData.Count;
                            }

                            // новый общий файл с ограничением количества записей
                            for (int i = 0; i < lstData.Count; i++)
                                lstCommon.Add(lstData[i]);
                            // разбивка на файлы res лимита и запись файлов данных
                            SaveCommon(pd.sFileNameProcCommon, pd.iEncodingProcCommon, lstCommon, TypeCDPData.Proc, sCDelimiter, iLimit);
                        }
                    }
                    // Reported once per converter; the numbers are 0 when it had no new lines.
                    SetText("Добавлено " + iFEndCount + " записей из " + iFStartCount + ".", "", null);

                    // удаление выходных данных
                    try
                    {
                        // удаление out файла
                        if (pd.fileOutCDP.Length > 0)
                            File.Delete(pd.fileOutCDP);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Marks the batch as failed so the finally block takes the rollback path.
                bOkAll = false;
                throw ex;
            }
            finally
            {
                // This block runs for every converter, whether or not it was reached. On success
                // the common-file .tmp files are committed and the sources finished as processed;
                // on failure the .old files are restored and the sources finished with the error
                // flag set.
                foreach (InputWhile.ParseData pd in iwf.listConverters.Values)
                {
                    if (bOkAll == true)
                    {
                        // успешная обработка
                        CommonFunctions.EndPersoFileAction(pd.FileOutAction, pd.fileOut, false, false);
                        if (pd.filePin.Length > 0)
                            CommonFunctions.EndPersoFileAction(pd.FileOutAction, pd.filePin, false, false);
                        SetOK(pd.sFileNameData, pd.sFileNameDataCommon, pd.FileDataAction);
                        SetOK(pd.sFileNamePin, pd.sFileNamePinCommon, pd.FilePinAction);
                        SetOK(pd.sFileNameProc, pd.sFileNameProcCommon, pd.FileProcAction);
                        SetOK(pd.sFileNameExLog, pd.sFileNameExLogCommon, pd.FileExLogAction);
                    }
                    else
                    {
                        // ошибка обработки
                        CommonFunctions.EndPersoFileAction(pd.FileOutAction, pd.fileOut, true, false);
                        if (pd.filePin.Length > 0)
                            CommonFunctions.EndPersoFileAction(pd.FileOutAction, pd.filePin, true, false);
                        SetError(pd.sFileNameData, pd.sFileNameDataCommon, pd.FileDataAction);
                        SetError(pd.sFileNamePin, pd.sFileNamePinCommon, pd.FilePinAction);
                        SetError(pd.sFileNameProc, pd.sFileNameProcCommon, pd.FileProcAction);
                        SetError(pd.sFileNameExLog, pd.sFileNameExLogCommon, pd.FileExLogAction);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every line of the file, trimmed, into listR; any read error is rethrown with a
        /// "ReadFile : " prefix.
        /// </summary>
        private void ReadFile(string sOut, int encOut, List<string> listR)
        {
            if (File.Exists(sOut) == false)
                throw new Exception("Не найден файл : " + sOut);

            StreamReader sr = null;
            String s = "";
            try
            {
                sr = new StreamReader(sOut, Encoding.GetEncoding(encOut));
                while (sr.Peek() > -1)
                {
                    s = sr.ReadLine().Trim();
                    listR.Add(s);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ReadFile : " + ex.Message);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                sr = null;
            }
        }

        /// <summary>
        /// Returns the common file names in sequence: when nCur is 0, the base file itself; after
        /// that the numbered parts, for example data_001.txt and data_002.txt with separator "_".
        /// It stops at the first missing name, so if the base file is missing, no parts are read.
        /// </summary>
        private bool GetNextFileCommon(string sCom, string scm, ref int nCur, out string fName)
        {
            fName = sCom;
            if (nCur == 0)
            {
                if (File.Exists(sCom))
                {
                    nCur++;
                    return true;
                }
                return false;
            }
            string sf = Path.GetDirectoryName(sCom) + "\\" + Path.GetFileNameWithoutExtension(sCom) + scm + nCur.ToString().PadLeft(3, '0') + Path.GetExtension(sCom);
            if (File.Exists(sf))
            {
                fName = sf;
                nCur++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// bFirst is fixed before the loop. If listR starts empty, every part file adds new
        /// records; otherwise all parts fill existing records by position.
        /// </summary>
        private void ReadFiles(string sOut, int encOut, List<CDPObject> listR, TypeCDPData tD, TypeCDPData tStatus, TypeCDPData tSort, string sCommonDelimiter)
        {
            int iCur = 0;
            string f = "";
            bool bFirst = listR.Count > 0 ? false : true;
            while (GetNextFileCommon(sOut, sCommonDelimiter, ref iCur, out f))
            {
                ReadFile(f, encOut, listR, tD, tStatus, tSort, bFirst);
            }
        }

        /// <summary>
        /// With bFirst set, each line creates a record stamped with tStatus and tSort. Otherwise
        /// line k fills listR[k], and a file with more lines than records fails on the index. tD
        /// chooses which of sData, sPin or sProc the line is written to.
        /// </summary>
        private void ReadFile(string sOut, int encOut, List<CDPObject> listR, TypeCDPData tD, TypeCDPData tStatus, TypeCDPData tSort, bool bFirst)
        {
            if (File.Exists(sOut) == false)
                throw new Exception("Не найден файл : " + sOut);

            StreamReader sr = null;
            string s = "";
            int k = 0;
            CDPObject cdpObj = null;
            try
            {
                sr = new StreamReader(sOut, Encoding.GetEncoding(encOut));
                while (sr.Peek() > -1)
                {
                    s = sr.ReadLine().Trim();
                    if (bFirst == true)
                    {
                        cdpObj = new CDPObject();
                        cdpObj.tStatus = tStatus;
                        cdpObj.tSort = tSort;
                        listR.Add(cdpObj);
                    }
                    else
                    {
                        cdpObj = listR[k];
                    }

                    if (tD == TypeCDPData.Pin)
                        cdpObj.sPin = s;
                    else if (tD == TypeCDPData.Proc)
                        cdpObj.sProc = s;
                    else
                        cdpObj.sData = s;
                    k++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ReadFile : " + ex.Message);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                sr = null;
            }
        }

        /// <summary>
        /// Commits the common files: every *.tmp in the common file's directory is renamed to its
        /// name without .tmp, replacing any file with that name, and every *.old there is deleted.
        /// This covers the whole directory, not only this common name. The source file is then
        /// finished as processed.
        /// </summary>
        private void SetOK(string sOut, string sCom, InputFileLoadAction ia)
        {
            if (sCom.Length > 0)
            {
                string[] sall = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.tmp");
                string gf = "";
                foreach (string ff in sall)
                {
                    gf = Path.GetDirectoryName(sCom) + "\\" + Path.GetFileNameWithoutExtension(ff);
                    File.Delete(gf);
                    File.Move(ff, gf);
                    SetText("Файл " + gf + " записан.", "", Color.Green);
                }

                sall = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.old");
                foreach (string ff in sall)
                {
                    File.Delete(ff);
                }
            }

            if (sOut.Length > 0 && File.Exists(sOut))
                CommonFunctions.EndPersoFileAction(ia, sOut, false, false);
        }

        /// <summary>
        /// Rolls back: every *.tmp in the directory is deleted, each *.old is renamed back to its
        /// original name, and any *.old left over is deleted. The source file is then finished with
        /// the error flag set.
        /// </summary>
        private void SetError(string sOut, string sCom, InputFileLoadAction ia)
        {
            if (sCom.Length > 0)
            {
                // General files
                string[] sall = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.tmp");
                foreach (string ff in sall)
                {
                    File.Delete(ff);
                }
                sall = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.old");
                foreach (string ff in sall)
                {
                    File.Move(ff, Path.GetDirectoryName(sCom) + "\\" + Path.GetFileNameWithoutExtension(ff));
                }
                sall = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.old");
                foreach (string ff in sall)
                {
                    File.Delete(ff);
                }
            }

            if (sOut.Length > 0 && File.Exists(sOut))
                CommonFunctions.EndPersoFileAction(ia, sOut, true, false);
        }

        // разбивка на файлы res лимита и запись файлов данных
        private void SaveCommon(List<CDPObject> listDC, InputWhile.ParseData pd, string scm, int il)
        {
            // Writes each common file whose source and common names are both configured, all from
            // the same record list, choosing the data, PIN or result line for each.
            if (pd.sFileNameData.Length > 0 && pd.sFileNameDataCommon.Length > 0)
                SaveCommon(pd.sFileNameDataCommon, pd.iEncodingDataCommon, listDC, TypeCDPData.Emb, scm, il);

            if (pd.sFileNamePin.Length > 0 && pd.sFileNamePinCommon.Length > 0)
                SaveCommon(pd.sFileNamePinCommon, pd.iEncodingPinCommon, listDC, TypeCDPData.Pin, scm, il);

            if (pd.sFileNameProc.Length > 0 && pd.sFileNameProcCommon.Length > 0)
                SaveCommon(pd.sFileNameProcCommon, pd.iEncodingProcCommon, listDC, TypeCDPData.Proc, scm, il);
        }

        /// <summary>
        /// Trims the base name at the first separator, so "data_003.txt" and "data.txt" both give
        /// "data". Every non-.old file in the directory whose path starts with that base, ignoring
        /// case, is renamed to .old; this includes other files whose names merely begin with it.
        /// The records are then written as .tmp parts, leaving SetOK or SetError to finish the
        /// change.
        /// </summary>
        private void SaveCommon(string sCom, int encCom, List<CDPObject> listR, TypeCDPData tD, string scm, int il)
        {
            // разбиваем данные на порции и записываем в выходные файлы данных
            int i = -1;
            string sff = Path.GetFileNameWithoutExtension(sCom);
            i = sff.IndexOf(scm);
            if (i > 0)
                sff = sff.Substring(0, i);
            sff = Path.GetDirectoryName(sCom) + "\\" + sff;
            // удаление старых и очистка их имён
            string[] gss = Directory.GetFiles(Path.GetDirectoryName(sCom), "*.*");
            CultureInfo ic = CultureInfo.InvariantCulture;
            foreach (string sm in gss)
            {
                if (sm.StartsWith(sff, true, ic) == false)
                    continue;
                if (Path.GetExtension(sm).ToUpper() == ".OLD")
                    continue;
                // An older .old copy is deleted first because File.Move will not overwrite.
                File.Delete(sm + ".old");
                File.Move(sm, sm + ".old");
            }

            StreamWriter sw = null;
            int j = 1;
            String s = "";
            // The first part is written to the base name plus .tmp, and the numbered parts follow
            // the GetNextFileCommon naming.
            sff = sCom + ".tmp";
            try
            {
                sw = new StreamWriter(sff, false, Encoding.GetEncoding(encCom));
                for (i = 0; i < listR.Count; i++)
                {
                    switch (tD)
                    {
                        case TypeCDPData.Proc:
                            s = listR[i].sProc;
                            break;
                        case TypeCDPData.Pin:
                            s = listR[i].sPin;
                            break;
                        default:
                            s = listR[i].sData;
                            break;
                    }
                    // A new part starts whenever the index reaches il times the current part
                    // count. For il = 1000, records 0–999 go to the base file, 1000–1999 to _001,
                    // and 2000 onward to _002.
                    if (i >= il * j)
                    {
                        sff = Path.GetDirectoryName(sCom)
                            + "\\" + Path.GetFileNameWithoutExtension(sCom)
                            + scm + j.ToString().PadLeft(3, '0')
                            + Path.GetExtension(sCom)
                            + ".tmp";
                        sw.Flush();
                        sw.Close();
                        sw = new StreamWriter(sff, false, Encoding.GetEncoding(encCom));
                        j++;
                    }
                    sw.WriteLine(s);
                }
            }
            finally
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
                sw = null;
            }
        }

        /// <summary>
        /// Members get numeric values in declaration order starting with None at 0, and Enum.Parse
        /// also accepts numeric text. Inserting or reordering members therefore changes what such
        /// configured numbers select. Each Binary* member is mapped by GetPhoto to the file action
        /// of the same name without the prefix.
        /// </summary>
        public enum PhotoFileAction
        {
            None,           // нет обработки

            CopyOut,
            MoveOut,

            CopyDirIn,
            MoveDirIn,

            CopyDirOut,
            MoveDirOut,

            CopyOutCopyDirIn,
            CopyOutMoveDirIn,

            MoveOutCopyDirIn,
            MoveOutMoveDirIn,

            CopyDirInOut,
            MoveDirInOut,

            Binary,                 // binary данные в выходной файл
            BinaryCopyOut,
            BinaryMoveOut,

            BinaryCopyDirIn,
            BinaryMoveDirIn,

            BinaryCopyDirOut,
            BinaryMoveDirOut,

            BinaryCopyOutCopyDirIn,
            BinaryCopyOutMoveDirIn,

            BinaryMoveOutCopyDirIn,
            BinaryMoveOutMoveDirIn,

            BinaryCopyDirInOut,
            BinaryMoveDirInOut,
        }
    }
}
