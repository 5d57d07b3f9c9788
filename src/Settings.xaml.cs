/*
 * Loads and saves the default download folder kept in TitloviSettings.xml in the program's base
 * directory. The constructor fills the text box from that file, browsing can replace the text, and
 * Apply writes the text back to the same file. Apply never creates the file; it updates the
 * DefaultDownloadFolder element, adding it when the file has none.
 */
namespace TitloviTest
{
  using System;
  using System.IO;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Forms;
  using System.Xml;

  /// <summary>
  /// A window used for choosing the default download folder.
  /// </summary>
  public partial class Settings : Window
  { 
    #region Constructors (1) 

    public Settings()
    {
      this.InitializeComponent();
        load();
    }

    #endregion Constructors 



    #region Methods 

    private void load()
    {
      string path=System.AppDomain.CurrentDomain.BaseDirectory + "TitloviSettings.xml";
      XmlDocument xmlDoc = new XmlDocument();
      // With no resolver, references in the file to external resources such as DTDs are not
      // fetched while loading.
      xmlDoc.XmlResolver = null;
      

      if (System.IO.File.Exists(path))
      {
        string defaultDownloadFolder = string.Empty;
        xmlDoc.Load(path);

        XmlNodeList nodeList=xmlDoc.SelectNodes("/Settings");
        // The path selects only the document element, so this loop runs at most once, and only
        // when the root is named Settings.
        foreach (XmlNode xmlNode in nodeList)
        {
          defaultDownloadFolder=xmlNode["DefaultDownloadFolder"]?.InnerText ?? string.Empty;
        }

        // Both branches end with the text box holding the stored string, with empty text when no
        // value is stored.
        if (defaultDownloadFolder != "")
        {
          this.txtPath.Text = defaultDownloadFolder;
        }
        else {
          this.txtPath.Text ="";
        }

      }
      else {
        this.txtPath.Text = "";
      }
    }
    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
      BrowseForFolderDialog folderDialog = new BrowseForFolderDialog();
      folderDialog.Title = "Choose a default download folder...";
      folderDialog.InitialExpandedFolder = @"c:\";
      folderDialog.OKButtonText = "OK";

      bool? result = folderDialog.ShowDialog(this);

      // ShowDialog returns a nullable bool, so a cancel or a null result leaves the typed path
      // unchanged.
      if (result == true)
      {
        this.txtPath.Text = folderDialog.SelectedFolder;
      }
    }

    private void btnZatvori_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
    private void btnPrimjeni_Click(object sender, RoutedEventArgs e)
    {
      string path = System.AppDomain.CurrentDomain.BaseDirectory + "TitloviSettings.xml";
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.XmlResolver = null;
      if (System.IO.File.Exists(path))
      {
        xmlDoc.Load(path);
        XmlNode rootNode = xmlDoc.SelectSingleNode("Settings");

        // Only direct children named DefaultDownloadFolder are updated, so a file without that
        // element gets one first.
        if (rootNode["DefaultDownloadFolder"] == null)
        {
          rootNode.AppendChild(xmlDoc.CreateElement("DefaultDownloadFolder"));
        }
        foreach (XmlNode node in rootNode)
        {
          if (node.Name=="DefaultDownloadFolder")
          {
            //Modify it to new value
            node.InnerText = this.txtPath.Text;
          }

        }
        xmlDoc.Save(path);

        System.Windows.Forms.MessageBox.Show("Settings saved.");
      }
      else
      {
        System.Windows.Forms.MessageBox.Show("Settings.xml doesn't exist.");
      }
    }
    #endregion Methods 

  }
}
