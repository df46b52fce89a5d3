using System;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library.Tracing;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Euem.Sems.Library
{   
    /// <summary>
    /// Helper class to identify the product information. 
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
    internal class ProductInformation
    {
        #region Constants
        /// <summary>
        /// Vda installation registry path.
        /// </summary>
        private const string porticaKey = @"Software\Obrotro\PortICA";
        #endregion     
    
        #region Member Fields
        /// <summary>
        /// Get the product information.
        /// </summary>
        private static ProductType product;      
        #endregion
        
        #region properties
        /// <summary>
        /// Which product is installed.
        /// </summary>
        public static ProductType Product
        {
            get
            {
                // Holds the enum default until Initialize runs or a test assigns it.
                return product;
            }
            // This setter is for unit testing
            internal set
            {
                // A later Initialize call overwrites a value set here.
                product = value;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Initializes the class.
        /// </summary>     
        /// <param name="extRegistry">External registry helper class.</param>           
        static internal void Initialize(ISemsExternalRegistryAccess extRegistry)
        {
            RegistryKey key = null;
            // Any exception while opening is swallowed, so an unreadable key counts the same as a
            // missing one and yields XenApp.
            try
            {
                key = extRegistry.OpenHklmRegistry(porticaKey);
            }
            catch (Exception)
            {
                // The rest of this method is handling for cases when the value does not exist
            }
            // If the key exists, we are XenDesktop.
            if (key != null)
            {
                product = ProductType.XenDesktop;
                // The key is only a presence test; it is closed at once since nothing is read from
                // it.
                key.Close();
            }
            // If the key does not exist, we are XenApp
            else
            {
                product = ProductType.XenApp;
            }
        }
        #endregion
    }
}
