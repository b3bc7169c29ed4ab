/*
 * Installer component run by the setup's install step; once the installation is committed, it
 * starts the installed program. Commit first lets the base class finish, then launches BELVEFEN
 * App.exe from the folder of the AssemblyPath context parameter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;

namespace garvafen
{
    [RunInstaller(true)]
    public partial class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        public Installer() 
        {

            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // AssemblyPath holds the installed assembly's full path. Its directory plus \BELVEFEN
            // App.exe names the file started, so both must sit in the same folder.
            System.Diagnostics.Process.Start(Path.GetDirectoryName(Context.Parameters["AssemblyPath"])+"\\BELVEFEN App.exe");
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }


        #endregion

    }
}
