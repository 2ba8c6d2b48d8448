using System.Configuration;
using static ralveto.Utils;


// 
// Этот исходный код был автоматически создан с помощью System.Configuration.Internal.Editors.GeneratedCodeBuilderCore.
// Изменения в этом файле могут привести к неправильному поведению и будут потеряны, если
// код создается повторно. 
//  
// Чтобы внести изменения, начните со всего решения и отредактируйте исходные файлы (*.AnyCpu.cs, *.cs, *.IA64.cs и т. д.).
// Не редактируйте этот файл напрямую.
// 

namespace ImportIFC.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

        public static Settings Default => defaultInstance;
    }
}
