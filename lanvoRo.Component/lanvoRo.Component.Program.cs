using System.Windows.Forms;

namespace lanvoRo.Component
{
    /// <summary>
    /// The base of a program that the Loader runs from a package: the Loader constructs
    /// the subclass with its package, then shows its MainForm or runs it as the application context.
    /// </summary>
    public class Program : ApplicationContext
    {
        #region Member Variables
        protected Package _Package;
        #endregion
        #region Constructors
        public Program(Package package)
        {
            this._Package = package;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the package the program was loaded from.
        /// </summary>
        public Package Package
        {
            get { return this._Package; }
        }
        #endregion
    }
}
