/*
 * Holds the names of DPAgent parameters and processing stages as public string constants, so code
 * can use a compile-time name instead of a literal. The class has no state and no methods. Most
 * values repeat the constant name without its DPA_ prefix, except DPA_RUNDATETIME, whose value
 * keeps the prefix. C# inlines const values into the assemblies that reference them, so a changed
 * value takes effect in those assemblies only after they are rebuilt.
 */
using System.Text;

namespace ServiceInterfaces
{
    public class DPA_Const
    {
        /// <summary>
        /// These stage names are upper-case strings that match the constant names exactly, once the
        /// DPA_ prefix is removed.
        /// </summary>
        public const string DPA_BEFOREOPENROOT = "BEFOREOPENROOT";
        public const string DPA_BEFOREPROCESS = "BEFOREPROCESS";
        public const string DPA_AFTERPROCESS = "AFTERPROCESS";

        public const string DPA_PROCESSINGINFO = "PROCESSINGINFO";

        /// <summary>
        /// From here on most values are PascalCase, so they differ in case from the constant names.
        /// A literal copied from the constant name would not equal the value under an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        public const string DPA_SEARCHPATTERN = "SearchPattern";
        public const string DPA_PATHOUT = "PathOut";
        public const string DPA_PATHOUTPIN = "PathOutPin";
        public const string DPA_PATHSETTINGS = "PathSettings";

        public const string DPA_DELIMITER =      "Delimiter";
        public const string DPA_ENCODING =       "Encoding";

        public const string DPA_PATHXMLTEMPLATES = "PathXMLTemplates";
        public const string DPA_INPUTFILEACTION = "InputFileAction";
        public const string DPA_UNIONINPUTFILES = "UnionInputFiles";
        public const string DPA_PATHTEMPLATES = "PathTemplates";
        public const string DPA_COMMONDELIMITER = "CommonDelimiter";

        public const string DPA_SOURCEXMLFILES = "SourceXmlFiles";
        public const string DPA_SOURCEXMLPATHS = "SourceXmlPaths";
        public const string DPA_SOURCEXML = "SourceXml";

        public const string DPA_FINDALL = "FindAll";
        public const string DPA_NUMBERRECORD = "NumberRecord";
        
        public const string DPA_WARNINGLEVEL = "WarningLevel";
        public const string DPA_INCLUDEFILE = "IncludeFile";
        public const string DPA_DETAILLOG = "DetailLog";
        public const string DPA_EXITERROR = "ExitError";

        public const string DPA_XMLERROR = "XmlError";

        public const string DPA_XMLREMOVEEMPTY = "XmlRemoveEmpty";

        public const string DPA_UID = "UID";
        public const string DPA_UIDPARENT = "UIDParent";
        public const string DPA_REPLACECHARS = "ReplaceChars";

        public const string DPA_FILENAMEIN = "FileNameIn";



        public const string DPA_FILEIN = "FileIn";
        public const string DPA_FILENAMERSP = "FileNameRsp";
        public const string DPA_DEFAULTERRORTYPE = "DefaultErrorType";
        public const string DPA_PROCESSINGTYPE = "ProcessingType";

        public const string DPA_RANDOMPIN = "RandomPIN";
        /// <summary>
        /// Its value "PIN" is the same key that HSMFunctions.GetPin reads from its dictionary.
        /// </summary>
        public const string DPA_PIN = "PIN";


        //------ параметры, добавленные 20150317
        public const string DPA_BEFORERECORD = "BEFORERECORD";
        public const string DPA_AFTERRECORD = "AFTERRECORD";
        public const string DPA_AFTERRECORDERROR = "AFTERRECORDERROR";     
    
        public const string DPA_COUNTER = "COUNTER";
        public const string DPA_KEYVALUE = "KEYVALUE";


        public const string DPA_FNAMEL = "FNAMEL";
        public const string DPA_FNAMEN = "FNAMEN";

        // ----- параметры, добавленные 20160530
        public const string DPA_SORTIDXDATA = "SortIndexData";
        /// <summary>
        /// These sort keys spell out Index in their values, while the constant names shorten it to
        /// IDX. For example, DPA_SORTIDXPIN is "SortIndexPin".
        /// </summary>
        public const string DPA_SORTIDXPIN = "SortIndexPin";
        public const string DPA_SORTIDXPROC = "SortIndexProc";

        // Время запуска системы DPAgent
        public const string DPA_RUNDATETIME = "DPA_RUNDATETIME";

        //-----параметры, добавленные 20180111
        public const string DPA_DETAILLOGDELIMITER = "DetailLogDelimiter";
        public const string DPA_DETAILLOGALLRECORD = "DetailLogAllRecord";

        public const string DPA_EXLOGDELIMITER = "ExLogDelimiter";
        public const string DPA_EXLOGSETTINGSERRORS = "ExLogSettingsErrors";



        public const string DPA_ = "";        
    }

}
