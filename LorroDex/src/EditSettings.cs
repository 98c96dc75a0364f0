/*
 * Picks one of two settings editor controls for an XML-configured page and forwards settings calls
 * to it. The constructor makes the choice once: a parent node with a non-blank Title child gives
 * UserControlEditSettings and mode "2", anything else gives UserControlES and mode "1".
 * SetSettings, CheckSettings and GetSettings each cast the stored control back by that mode and
 * report any exception as a false result plus its message. SetSettings also stores the settings
 * document that DocSettings returns.
 */
using System;
using System.Xml;
using ServiceInterfaces;

namespace LorroDex
{
    public class EditSettings : IMultiEditSettings
    {
        private object userControl;
        private XmlDocument docIni;
        private XmlNode parentNode;
        private XmlNode pathSettingsNode;
        /// <summary>
        /// Records which control type userControl holds, "1" for UserControlES and "2" for
        /// UserControlEditSettings; every cast below relies on the two matching.
        /// </summary>
        string namePage = "1";

        public EditSettings(XmlNode parentNode, XmlNode pathSettingsNode)
        {
            this.parentNode = parentNode;
            this.pathSettingsNode = pathSettingsNode;
            XmlNode node = null;
            if (parentNode != null)
            {
                node = parentNode.SelectSingleNode("Title");
                if (node != null && node.InnerText.Trim().Length > 0)
                {
                    this.namePage = "2";
                    this.userControl = new UserControlEditSettings();
                }
            }
            // The fallback covers a null parentNode, a missing Title and a Title that is empty or
            // only whitespace.
            if (this.userControl == null)
                this.userControl = new UserControlES();
        }

        public string GetNamePage()
        {
            XmlNode node = null;
            if (parentNode != null)
            {
                node = parentNode.SelectSingleNode("Title");
                if (node != null && node.InnerText.Trim().Length > 0)
                {
                    // The title is returned trimmed, so "  Import  " becomes "Import".
                    return node.InnerText.Trim();
                }
            }
            // This default name is used in the same cases where the constructor chose
            // UserControlES.
            return "Xml конвертер";
        }

        public object UserControlForEdit { get { return userControl; } }

        public XmlDocument DocSettings { get { return this.docIni; } set { this.docIni = value; } }

        public bool SetSettings(XmlDocument settings, out string errorMessage)
        {
            bool bResult = true;
            errorMessage = "";
            try
            {
                this.docIni = settings;
                // Only the titled editor also receives pathSettingsNode.
                if (namePage == "1")
                {
                    ((UserControlES)userControl).SetSettings(this.docIni, this.parentNode);
                }
                else
                {
                    ((UserControlEditSettings)userControl).SetSettings(this.docIni, this.parentNode, this.pathSettingsNode);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an error message, so callers must check the returned bool
                // instead of catching.
                errorMessage = ex.Message;
                bResult = false;
            }
            return bResult;

        }

        public bool CheckSettings(out string errorMessage)
        {
            bool bResult = true;
            errorMessage = "";
            try
            {
                if (namePage == "1")
                {
                    ((UserControlES)userControl).CheckSettings();
                }
                else
                {
                    ((UserControlEditSettings)userControl).CheckSettings();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                bResult = false;
            }
            return bResult;

        }

        public bool GetSettings(XmlDocument settings, out string errorMessage)
        {
            bool bResult = true;
            errorMessage = "";
            try
            {
                // Same mode-based dispatch as SetSettings, so a mode that does not match the
                // control would end up here as an error message.
                if (namePage == "1")
                {
                    ((UserControlES)userControl).GetSettings();
                }
                else
                {
                    ((UserControlEditSettings)userControl).GetSettings();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                bResult = false;
            }
            return bResult;

        }


    }

}
