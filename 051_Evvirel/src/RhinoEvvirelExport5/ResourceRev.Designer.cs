namespace RhinoEvvirelExport5 {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы внести изменение, измените файл ResX и перезапустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ResourceRev {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResourceRev() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RhinoEvvirelExport5.ResourceRev", typeof(ResourceRev).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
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
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap export3d {
            get {
                object obj = ResourceManager.GetObject("export3d", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap export3dDark {
            get {
                object obj = ResourceManager.GetObject("export3dDark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap issue_tracker {
            get {
                object obj = ResourceManager.GetObject("issue_tracker", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap issue_trackerDark {
            get {
                object obj = ResourceManager.GetObject("issue_trackerDark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap link_settings {
            get {
                object obj = ResourceManager.GetObject("link_settings", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap link_settingsDark {
            get {
                object obj = ResourceManager.GetObject("link_settingsDark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap new_issue {
            get {
                object obj = ResourceManager.GetObject("new_issue", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap new_issueDark {
            get {
                object obj = ResourceManager.GetObject("new_issueDark", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск значка, похожего на (Значок).
        /// </summary>
        internal static System.Drawing.Icon evvirel {
            get {
                object obj = ResourceManager.GetObject("evvirel", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Поиск такого изображения по имени.
        /// </summary>
        internal static System.Drawing.Bitmap evvirelPNG {
            get {
                object obj = ResourceManager.GetObject("evvirelPNG", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
