/*
 * Fills the About dialog's labels from the executing assembly's attributes, and swaps in an icon
 * and logo from an Art folder beside the program when those files exist. The constructor builds
 * the designer controls first and then tries to load the images. OnLoad reads each attribute
 * accessor once and writes the results over the designer's placeholder text. Each accessor looks
 * up a single attribute and, when it is absent, returns an empty string or a default.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ElraVel.UI;

namespace ElraVel
{
    /// <summary>
    /// About dialog: shows product, version, copyright, company and
    /// description from the executing assembly's attributes, the app logo,
    /// and an OK button.
    /// </summary>
    internal partial class AboutForm : Form
    {
        public AboutForm()
        {
            InitializeComponent();
            // Any failure while reading or decoding the image files is swallowed. The dialog still
            // opens, keeping the logo embedded in the designer resources.
            try
            {
                // Window icon and logo are loaded from the Art folder when present.
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string icoPath = Path.Combine(root, "Art", "app_icon.ico");
                if (File.Exists(icoPath))
                    Icon = new Icon(icoPath);
                string pngPath = Path.Combine(root, "Art", "app_logo.png");
                if (File.Exists(pngPath))
                {
                    _logoPictureBox.Image = Image.FromFile(pngPath);
                }
            }
            catch { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The labels are filled here rather than in the constructor. They overwrite
            // placeholders such as "Product Name" and "Version".
            Text = string.Format("About {0}", AssemblyTitle);
            labelProductName.Text = AssemblyProduct;
            labelVersion.Text = string.Format("Version {0}", AssemblyVersion);
            labelCopyright.Text = AssemblyCopyright;
            labelCompanyName.Text = AssemblyCompany;
            textBoxDescription.Text = AssemblyDescription;
        }

        #region Assembly Attribute Accessors

        public string AssemblyTitle
        {
            get
            {
                // Only the first matching attribute is used, here and in the accessors below.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // An empty title falls through to the entry assembly's simple name. When there
                    // is no entry assembly, it falls through to "ElraVel".
                    if (titleAttribute.Title != "") return titleAttribute.Title;
                }
                return Assembly.GetEntryAssembly()?.GetName().Name ?? "ElraVel";
            }
        }

        public string AssemblyVersion
        {
            get
            {
                // Prefer the InformationalVersion over the numeric assembly version.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (attributes.Length > 0) return ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";
            }
        }

        public string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0) return "";
                // A missing attribute yields an empty description instead of null, so the text box
                // never receives null from this path.
                return ((AssemblyDescriptionAttribute)attributes[0])?.Description ?? "";
            }
        }

        public string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0) return "";
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0) return "";
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0) return "";
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
        #endregion
    }
}
