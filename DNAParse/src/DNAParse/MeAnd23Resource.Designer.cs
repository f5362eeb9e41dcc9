namespace DNAParse {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class MeAnd23Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MeAnd23Resource() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DNAParse.MeAnd23Resource", typeof(MeAnd23Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Me23Haplogroup {
            get {
                return ResourceManager.GetString("Me23Haplogroup", resourceCulture);
            }
        }
        
        internal static string Me2DNAAjax {
            get {
                return ResourceManager.GetString("Me2DNAAjax", resourceCulture);
            }
        }
        
        internal static string Me2DNACompare {
            get {
                return ResourceManager.GetString("Me2DNACompare", resourceCulture);
            }
        }
        
        internal static string Me2DNAList {
            get {
                return ResourceManager.GetString("Me2DNAList", resourceCulture);
            }
        }
        
        internal static string Me2Profile {
            get {
                return ResourceManager.GetString("Me2Profile", resourceCulture);
            }
        }
        
        internal static string Me2Relatives {
            get {
                return ResourceManager.GetString("Me2Relatives", resourceCulture);
            }
        }
        
        internal static string Me2RelativesAjax {
            get {
                return ResourceManager.GetString("Me2RelativesAjax", resourceCulture);
            }
        }
        
        internal static string Me2Tools {
            get {
                return ResourceManager.GetString("Me2Tools", resourceCulture);
            }
        }
        
        internal static string Me2Tree {
            get {
                return ResourceManager.GetString("Me2Tree", resourceCulture);
            }
        }
        
        internal static string Me3DNA {
            get {
                return ResourceManager.GetString("Me3DNA", resourceCulture);
            }
        }
        
        internal static string Me3ICW {
            get {
                return ResourceManager.GetString("Me3ICW", resourceCulture);
            }
        }
        
        internal static string Me3MatchList {
            get {
                return ResourceManager.GetString("Me3MatchList", resourceCulture);
            }
        }
        
        internal static string Me3Segments {
            get {
                return ResourceManager.GetString("Me3Segments", resourceCulture);
            }
        }
        
        internal static string MeAncestryTools {
            get {
                return ResourceManager.GetString("MeAncestryTools", resourceCulture);
            }
        }
        
        internal static string MeCOA {
            get {
                return ResourceManager.GetString("MeCOA", resourceCulture);
            }
        }
        
        internal static string MeCOAJSON {
            get {
                return ResourceManager.GetString("MeCOAJSON", resourceCulture);
            }
        }
        
        internal static string MeCOARun {
            get {
                return ResourceManager.GetString("MeCOARun", resourceCulture);
            }
        }
        
        internal static string MeConnect {
            get {
                return ResourceManager.GetString("MeConnect", resourceCulture);
            }
        }
        
        internal static string MeFIA {
            get {
                return ResourceManager.GetString("MeFIA", resourceCulture);
            }
        }
        
        internal static string MeFIARun {
            get {
                return ResourceManager.GetString("MeFIARun", resourceCulture);
            }
        }
        
        internal static string MeICW {
            get {
                return ResourceManager.GetString("MeICW", resourceCulture);
            }
        }
        
        internal static string MeLabFIA {
            get {
                return ResourceManager.GetString("MeLabFIA", resourceCulture);
            }
        }
        
        internal static string MeLabStart {
            get {
                return ResourceManager.GetString("MeLabStart", resourceCulture);
            }
        }
        
        internal static string MeLogin {
            get {
                return ResourceManager.GetString("MeLogin", resourceCulture);
            }
        }
        
        internal static string MeProfile {
            get {
                return ResourceManager.GetString("MeProfile", resourceCulture);
            }
        }
        
        internal static string MeRelativeFetch {
            get {
                return ResourceManager.GetString("MeRelativeFetch", resourceCulture);
            }
        }
        
        internal static string MeRelativeStart {
            get {
                return ResourceManager.GetString("MeRelativeStart", resourceCulture);
            }
        }
        
        internal static string MeStart {
            get {
                return ResourceManager.GetString("MeStart", resourceCulture);
            }
        }
    }
}
