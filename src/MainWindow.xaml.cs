/*
 * Drives a subtitle search window: a title typed by the user becomes a GET query to a web API,
 * whose XML reply is flattened into a DataTable and bound to lstView. Each result row keeps two
 * links, so the user can either open the subtitle page in a browser or download the file directly
 * and save it through a dialog. A lazily created notice window, shared through the winObavijest
 * property, reports input and selection errors. The save path also reads a default folder from a
 * settings XML file beside the executable.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using System.Net;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;

using Microsoft.Win32;

namespace TitloviTest
{
    public partial class MainWindow : Window
    {
        #region Deklaracije
        /// <summary>
        /// Both endpoints come from the app configuration when the key is present; otherwise the
        /// built-in default after ?? is used.
        /// </summary>
        private static string APIurl = System.Configuration.ConfigurationManager.AppSettings["APIurl"] ?? "http://api.titlovi.com/xml_get_api.ashx";
        private static string downloadLink = System.Configuration.ConfigurationManager.AppSettings["downloadLink"] ?? "http://titlovi.com/downloads/default.ashx?type=1&mediaid=";

        /// <summary>
        /// Set the first time Enter starts a search from the title box, so the button storyboard
        /// plays only once per window.
        /// </summary>
        private bool btnKliknut = false;

        private HttpWebRequest req;
        private System.Net.HttpWebResponse response;
        private Stream streamResponse;
        private MemoryStream memStream;
        private byte[] downloadedData;
        /// <summary>
        /// One dialog instance is reused for every download, so its extension, filter, file name
        /// and folder are reassigned before each ShowDialog.
        /// </summary>
        private Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
        private WebHeaderCollection responseHeaders;

        private winObavijest _winObavijest;
        /// <summary>
        /// Creates the notice window on first use and clears the field when it closes, so a closed
        /// window is never shown again and a fresh one is built next time. Because its OK button
        /// only hides it, the same instance is normally reused.
        /// </summary>
        public winObavijest winObavijest
        {
            get
            {
                if (_winObavijest == null)
                {
                    _winObavijest = new winObavijest();
                    _winObavijest.Closed += delegate { _winObavijest = null; };
                }

                return _winObavijest;
            }
            set
            {
            }
        }


        private devID _devID;
        /// <summary>
        /// Created on first access and then kept for the life of this window; the search reads the
        /// app ID from it.
        /// </summary>
        private devID devID
        {
            get
            {
                if (_devID == null)
                    _devID = new devID();
                return _devID;
            }

            set
            {
            }
        }
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Routes the search: an empty title shows a notice, a title with both year and uploader
        /// empty runs the title search, and any other input shows a notice. A failure rethrown by
        /// the search, such as unparseable XML, ends up here as the no-results message.
        /// </summary>
        private void btnPretrazi_Click(object sender, RoutedEventArgs e)
        {
            Window win = winObavijest;
            win.Owner = this;

            if (txtImeFIlma.Text == "")
            {
                winObavijest.lblObavijest.Content = "You must enter the name of\na movie or series you're searching\nsubtitles for.";
                win.Show();
            }
            else if (txtGodina.Text == "" && txtUploader.Text == "")
            {
                try
                {
                    dohvatiTitlovePoNaslovu();
                }
                catch (Exception)
                {
                    System.Windows.Forms.MessageBox.Show("There were no results\nfor your search.");
                }
            }
            else if (txtUploader.Text != "" || txtGodina.Text != "")
            {
                winObavijest.lblObavijest.Content = "Not implemented yet.";
                win.Show();
            }
        }

        /// <summary>
        /// Builds the query, reads the XML reply and fills a new DataTable, one row per subtitle
        /// element. Request and response failures each show a numbered message and return early,
        /// leaving the list as it was. A failure while building any row also aborts the whole
        /// search, so a partial result set is never shown.
        /// </summary>
        private void dohvatiTitlovePoNaslovu()
        {
            XmlTextReader reader = null;
            string appID = devID.dohvatiAppID();

            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            try
            {
                // The title is escaped so spaces and symbols survive in the query; a missing
                // language selection makes SelectedValue null and lands in the Error 101 branch.
                httpRequest = (HttpWebRequest)HttpWebRequest.Create(new Uri(APIurl + "?x-dev_api_id=" + appID + "&keyword=" + Uri.EscapeDataString(txtImeFIlma.Text) + "&language=" + cmbJezici.SelectedValue.ToString()));

                httpRequest.Method = "GET";
                httpRequest.UserAgent = "TitloviDownloader/1.0.8b";
                httpRequest.Accept = "application/xml;q=0.9,*/*;q=0.8";
                httpRequest.ContentType = "application/x-www-form-urlencoded";
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error 101:\nUnable to open WebRequest.");
                return;
            }

            try
            {
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error 102:\nUnable to get WebResponse.");
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
                return;
            }

            reader = new XmlTextReader(httpResponse.GetResponseStream());

            reader.WhitespaceHandling = WhitespaceHandling.Significant;
            // With no resolver, external DTDs or entities referenced by the reply are not fetched.
            reader.XmlResolver = null;

            try
            {
                // Moves the reader onto the first node; XElement.Load below then loads starting
                // from that position.
                reader.Read();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error 103:\nUnable to read XML stream.");
                
                if (reader != null)
                {
                    reader.Close();
                }
                return;
            }   
            
            DataTable dtblRezultati = new DataTable();

            dtblRezultati.Columns.Add(new DataColumn("Naziv", typeof(string)));
            // The language and rating columns hold image objects rather than text, so the list
            // gets icons for them.
            dtblRezultati.Columns.Add("Jezik", typeof(BitmapSource));
            dtblRezultati.Columns.Add(new DataColumn("Godina", typeof(string)));
            dtblRezultati.Columns.Add(new DataColumn("Release", typeof(string)));
            dtblRezultati.Columns.Add(new DataColumn("DownloadBrowser", typeof(string)));
            dtblRezultati.Columns.Add(new DataColumn("Download", typeof(string)));
            dtblRezultati.Columns.Add("Ocjena", typeof(BitmapSource));
            dtblRezultati.Columns.Add(new DataColumn("BrojDownloada", typeof(int)));

            XElement xmlElement;
            try
            {
                // Load errors close the reader and response and are rethrown to the button
                // handler.
                xmlElement = XElement.Load(reader);
            }
            catch (Exception)
            {
                reader.Close();
                httpResponse.Close();
                throw;
            }

            // Any missing element that the code reads without a null check (title, language, urls,
            // rating, downloads) throws here and is caught per row below.
            foreach (XElement subtitle in xmlElement.Descendants("subtitle"))
            {
                try
                {
                    DataRow subtitleRow = dtblRezultati.NewRow();

                    // For a series, the season comes from the first TVShow element and the episode
                    // from the last; e.g. season 2 and episode 5 give "Title\tSeason 2 Episode 5",
                    // and a season with no episode gives "Title\tSeason 2 All Season Episodes".
                    if (subtitle.Element("TVShow") != null)
                    {
                        XElement tvStart = subtitle.Descendants("TVShow").First();
                        XElement tvEnd = subtitle.Descendants("TVShow").Last();
                        if (tvStart.Element("season") != null && tvEnd.Element("episode") != null)
                        {
                            subtitleRow["Naziv"] = subtitle.Element("title").Value + "\tSeason " + tvStart.Element("season").Value + " Episode " + tvEnd.Element("episode").Value;
                        }
                        else if (tvStart.Element("season") != null && tvEnd.Element("episode") == null)
                        {
                            subtitleRow["Naziv"] = subtitle.Element("title").Value + "\tSeason " + tvStart.Element("season").Value + " All Season Episodes";
                        }
                        else
                        {
                            subtitleRow["Naziv"] = subtitle.Element("title").Value;
                        }
                    }
                    else
                    {
                        subtitleRow["Naziv"] = subtitle.Element("title").Value;
                    }

                    // Maps the language code to a flag image in the Slike folder; "sr" and "rs"
                    // share one image, "en" uses us.png, and an unknown code leaves the cell
                    // empty.
                    switch (subtitle.Element("language").Value)
                    {
                        case "hr": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\hr.png", UriKind.RelativeOrAbsolute)); break;
                        case "rs": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\rs.png", UriKind.RelativeOrAbsolute)); break;
                        case "ba": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\ba.png", UriKind.RelativeOrAbsolute)); break;
                        case "mk": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\mk.png", UriKind.RelativeOrAbsolute)); break;
                        case "si": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\si.png", UriKind.RelativeOrAbsolute)); break;
                        case "en": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\us.png", UriKind.RelativeOrAbsolute)); break;
                        case "sr": subtitleRow["Jezik"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\rs.png", UriKind.RelativeOrAbsolute)); break;
                    }

                    // Year and release fall back to the text "NaN" when their elements are absent.
                    if (subtitle.Element("year") != null)
                    {
                        subtitleRow["Godina"] = subtitle.Element("year").Value;
                    }
                    else
                    {
                        subtitleRow["Godina"] = "NaN";
                    }

                    if (subtitle.Element("release") != null)
                    {
                        subtitleRow["Release"] = subtitle.Element("release").Value;
                    }
                    else
                    {
                        subtitleRow["Release"] = "NaN";
                    }


                    // The first url becomes the browser link, and digits found after its last
                    // hyphen form the id for the direct download link.
                    XElement urls = subtitle.Descendants("urls").First();

                    subtitleRow["DownloadBrowser"] = urls.Element("url").Value;
                    
                    string downloadLinkBezimena = urls.Element("url").Value;
                    string downloadNumber = "";
                    // Every digit from the last '-' to the end is kept and other characters are
                    // skipped, e.g. "name-123/" gives "123" and "a-12x3" gives "123". With no
                    // hyphen LastIndexOf is -1, and the loop then throws an index exception on its
                    // first pass.
                    int pozicija = downloadLinkBezimena.LastIndexOf('-');

                    for (int i = pozicija; i < downloadLinkBezimena.Length; i++)
                    {
                        switch (downloadLinkBezimena[i])
                        {
                            case '0': case '1': case '2': case '3': case '4': case '5': case '6': case '7': case '8': case '9':
                                downloadNumber += downloadLinkBezimena[i];
                                break;
                        }
                    }
                    subtitleRow["Download"] = downloadLink + downloadNumber;


                    // The score of the last rating element picks one of six star images: 0 is zero
                    // stars, above 0 and below 1.5 is one, and each further 1.0 band adds a star
                    // up to 5 inclusive; e.g. 2.7 falls in 2.5–3.5 and gets three stars. A score
                    // below 0 or above 5 matches no band and leaves the cell empty.
                    XElement rating = subtitle.Descendants("rating").Last();

                    if (double.Parse(rating.Element("score").Value) == 0)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice0.png", UriKind.RelativeOrAbsolute));

                    if (double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) > 0 &&
                        double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) < 1.5)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice1.png", UriKind.RelativeOrAbsolute));

                    if (double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) >= 1.5 &&
                        double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) < 2.5)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice2.png", UriKind.RelativeOrAbsolute));

                    if (double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) >= 2.5 &&
                        double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) < 3.5)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice3.png", UriKind.RelativeOrAbsolute));

                    if (double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) >= 3.5 &&
                        double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) < 4.5)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice4.png", UriKind.RelativeOrAbsolute));

                    if (double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) >= 4.5 &&
                        double.Parse(rating.Element("score").Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo) <= 5)
                        subtitleRow["Ocjena"] = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + @"\Slike\zvjezdice5.png", UriKind.RelativeOrAbsolute));

                    // The downloads text is converted to int when stored, so a non-numeric value
                    // throws and aborts the search.
                    subtitleRow["BrojDownloada"] = subtitle.Element("downloads").Value;

                    dtblRezultati.Rows.Add(subtitleRow);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.ToString());
                    reader.Close();
                    httpResponse.Close();
                    return;
                }
            }
            
            // The view is bound before the table is disposed, and the list keeps showing its rows
            // afterwards.
            this.lstView.ItemsSource = dtblRezultati.DefaultView;

            dtblRezultati.Dispose();

            reader.Close();
            httpResponse.Close();

            GC.Collect();
        }

        private void btnIzlaz_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the selected row's page link in the system's default handler, but only when it
        /// parses as an absolute http or https URI; any other link is silently ignored. With no
        /// selection the cast yields null, and the resulting exception shows the notice.
        /// </summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string link = (lstView.SelectedItem as DataRowView).Row["DownloadBrowser"].ToString();

                Uri linkUri;
                if (Uri.TryCreate(link, UriKind.Absolute, out linkUri) &&
                    (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(linkUri.AbsoluteUri);
                }
            }
            catch (Exception)
            {
                Window win = winObavijest;
                win.Owner = this;
                winObavijest.lblObavijest.Content = "You didn't choose a\nsubtitle to download.";
                win.Show();
            }
        }

        /// <summary>
        /// Downloads the selected row's direct link into memory, then asks where to save it. The
        /// file name comes from the response headers and the filter from the MIME type. With no
        /// selection, a missing header, or a file name without a dot, the exception is caught and
        /// the generic notice is shown.
        /// </summary>
        private void btnDownloadHTTP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = (lstView.SelectedItem as DataRowView).Row["Download"].ToString();
                downloadData(url);

                // downloadData leaves an empty array on failure, so nothing is offered for saving
                // after a failed request.
                if (downloadedData != null && downloadedData.Length > 0)
                {
                    string fileName = responseHeaders.Get("Content-Disposition");
                    string mimeType = responseHeaders.Get("Content-Type");

                    // Drops the first 21 characters of the Content-Disposition value and keeps the
                    // rest as the suggested file name.
                    fileName = fileName.Substring(21);

                    if (mimeType == "application/x-rar-compressed")
                    {
                        dlg.DefaultExt = ".rar";
                        dlg.Filter = "WinRAR archive (.rar)|*.rar";
                    }
                    else if (mimeType == "application/x-zip-compressed")
                    {
                        dlg.DefaultExt = ".zip";
                        dlg.Filter = "WinZIP archive (.zip)|*.zip";
                    }
                    else
                    {
                        // For other MIME types the extension is taken from the last dot, e.g.
                        // "movie.srt" gives ".srt" and the filter "Subtitle file (.srt)|*.srt".
                        int dotIndex = fileName.LastIndexOf('.');
                        string extension = fileName.Substring(dotIndex);

                        dlg.DefaultExt = extension;
                        dlg.Filter = "Subtitle file (" + extension + ")|*" + extension;
                    }
                    dlg.FileName = fileName;

                    // The start folder comes from the DefaultDownloadFolder element under the
                    // Settings root of the file beside the executable. A missing file, element or
                    // empty value falls back to the user's Personal folder.
                    string path = AppDomain.CurrentDomain.BaseDirectory + "TitloviSettings.xml";
                    XmlDocument xmlSettings = new XmlDocument();

                    if (File.Exists(path))
                    {
                        xmlSettings.Load(path);
                        string folder = "";

                        foreach (XmlNode xmlNode in xmlSettings.SelectNodes("/Settings"))
                        {
                            folder = xmlNode["DefaultDownloadFolder"]?.InnerText ?? "";
                        }

                        if (folder != "")
                        {
                            dlg.InitialDirectory = folder;
                        }
                        else
                        {
                            dlg.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                    }
                    else
                    {
                        dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }

                    dlg.AddExtension = true;
                    dlg.Title = "Choose a location to save your subtitle file...";
                    Nullable<bool> result = dlg.ShowDialog();

                    if (result == true)
                    {
                        // FileMode.Create overwrites any existing file at the chosen path.
                        FileStream stream = new FileStream(dlg.FileName, FileMode.Create);
                        stream.Write(downloadedData, 0, downloadedData.Length);
                        stream.Close();

                        System.Windows.MessageBox.Show("Saved Successfully");
                    }
                }
            }
            catch (Exception)
            {
                Window win = winObavijest;
                win.Owner = this;
                winObavijest.lblObavijest.Content = "Oops, something went wrong.\nDid you choose a subtitle\nto download?";
                win.Show();
            }
        }

        /// <summary>
        /// Fetches the URL into downloadedData and keeps the response headers in responseHeaders
        /// for btnDownloadHTTP_Click to read. Errors are reported here and not rethrown, so the
        /// caller must check the array length.
        /// </summary>
        private void downloadData(string url)
        {
            // Reset first, so a failed request is seen by the caller as zero bytes instead of the
            // previous download.
            downloadedData = new byte[0];

            using (WebClient client = new WebClient())
            {
                try
                {
                    req = (HttpWebRequest)HttpWebRequest.Create(url);
                    response = (HttpWebResponse)req.GetResponse();
                    streamResponse = response.GetResponseStream();

                    byte[] buffer = new byte[1024];

                    memStream = new System.IO.MemoryStream();

                    // Copies in 1 KB chunks until Read returns 0, which marks the end of the
                    // response stream.
                    while (true)
                    {
                        int bytesRead = streamResponse.Read(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        memStream.Write(buffer, 0, bytesRead);
                    }

                    downloadedData = memStream.ToArray();
                    responseHeaders = response.Headers;
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("There was an error accessing the URL.");
                }
                finally
                {
                    // The null-conditional calls cover failures that happen before a stream or
                    // response was assigned.
                    streamResponse?.Close();
                    response?.Close();
                    memStream?.Close();
                }
            }
        }

        /// <summary>
        /// Enter in the title box runs the same search as the button (with null event args) and
        /// marks the key as handled; other keys do nothing.
        /// </summary>
        private void txtImeFIlma_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            btnPretrazi_Click(this, null);

            if (!btnKliknut)
            {
                this.btnSearchClick_BeginStoryboard.Storyboard.Begin();
                btnKliknut = true;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Selecting all text on focus lets a new title replace the previous one on the first
        /// keystroke.
        /// </summary>
        private void txtImeFIlma_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Opens a fixed web page in the default browser when the image is clicked.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string metaLink = "http://forum.titlovi.com/titlovidownloader_t31448.html";

            Process.Start(metaLink);
        }

        /// <summary>
        /// The enter and leave handlers switch between the hand and arrow cursors so the image
        /// looks clickable.
        /// </summary>
        private void Image_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void Image_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// ShowDialog blocks this window until the settings window closes.
        /// </summary>
        private void btnPostavke_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Settings();
            win.Owner = this;
            win.ShowDialog();
        }
    }
}
