/*
 * Holds one detected CorelDRAW installation, with its folder, executable, add-ons path, version
 * and source details, and formats it as a single display line.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace StartSetup
{
    sealed class Suite
    {
        public string Dir;
        public string Exe;
        public string Addons;
        public string Version;
        public string Product;
        public string Source;
        public string Sha256;
        public override string ToString()
        {
            // A null Version prints as "?"; a null Dir or Addons prints as empty text.
            return "CorelDRAW " + (Version ?? "?") + "  " + Dir + "  →  " + Addons;
        }
    }
}
