/*
 * Static lookup tables pair Revit dialog identifiers, or lowercase message fragments, with a
 * response. The first four tables map to integer result codes, and InterceptorMessages maps to a
 * button caption. HookManager's general callback reads InterceptorMessages, testing whether a
 * lowercased window title contains a key. Message fragments come in several languages, so one
 * response covers the same dialog on localized installs.
 */
#region

using System.Collections.Generic;

#endregion

namespace GarveNia.WindowInterceptor;

public class LocalizedData
{
    /// <summary>
    /// Maps each dialog identifier to the integer it is answered with. The save-file entry casts
    /// MessageBoxResult.No so that it fits the same int type.
    /// </summary>
    public static Dictionary<string, int> DialogBoxActions = new Dictionary<string, int>
    {
        { "TaskDialog_Views_Related_To_Analytical_Changed", 8 },
        { "IDD_SYMBOL_ATTRIB", 1 },
        { "TaskDialog_Graphics_Options_Cannot_Use_Hardware_Acceleration", 8 },
        { "TaskDialog_Nested_Links_Invisible", 8 },
        { "TaskDialog_Local_Changes_Not_Synchronized_With_Central", 1002 },
        { "TaskDialog_Schema_Conflict", 1002 },
        { "Dialog_LinkTopography", 8 },
        { "Dialog_Revit_DocWarnDialog", 1 },
        { "Dialog_BuildingSystems_MEPCalcServerMissing", 1 },
        { "TaskDialog_Virtual_Memory_High_Usage", 8 },
        { "TaskDialog_Project_Not_Saved_Recently", 2 },
        { "TaskDialog_Circular_Link_Conflict", 8 },
        { "TaskDialog_External_Resource_Missing_Addins", 8 },
        { "TaskDialog_External_Resource_Missing_Addins_Vendors_Unknown", 8 },
        { "TaskDialog_Changes_Not_Synchronized_With_Central", 1002 },
        { "TaskDialog_Unresolved_References", 1002 },
        { "TaskDialog_Unsubmitted_Changes", 1001 },
        { "TaskDialog_Audit_Warning", 6 },
        { "TaskDialog_External_Tools_External_Tool_Failure", 8 },
        { "TaskDialog_External_Tools_Duplicate_ClientId", 8 },
        { "TaskDialog_Local_File_Incompatible_With_Central_Model", 8 },
        { "TaskDialog_Missing_Third_Party_Updater", 1001 },
        { "TaskDialog_Default_Family_Template_File_Invalid", 8 },
        { "TaskDialog_Elements_Lost_On_Import", 8 },
        { "TaskDialog_Save_File", (int)System.Windows.MessageBoxResult.No },
        { "Dialog_Revit_Partitions", 2 }
    };

    /// <summary>
    /// Holds one identifier with its own code, kept apart from DialogBoxActions in its own table.
    /// </summary>
    public static Dictionary<string, int> DialogBoxActionsAlways = new Dictionary<string, int>
    {
        { "TaskDialog_Update_Resources", 1001 }
    };

    /// <summary>
    /// Both identifiers also appear in DialogBoxActions. Dialog_Revit_Partitions has code 2 in both
    /// tables, but TaskDialog_Unresolved_References is 2 here and 1002 there, so the table a caller
    /// picks decides the answer.
    /// </summary>
    public static Dictionary<string, int> QuitOpeningWorksetsDialog = new Dictionary<string, int>
    {
        { "Dialog_Revit_Partitions", 2 },
        { "TaskDialog_Unresolved_References", 2 }
    };

    /// <summary>
    /// Keys are lowercase partial phrases, and every language's version of one message shares a
    /// code. Linked model not found and geometry extents map to 1, no valid elements maps to 6, and
    /// out-of-range numeric data maps to 8.
    /// </summary>
    public static Dictionary<string, int> TaskDialogMessages = new Dictionary<string, int>
    {
        { "the linked model could not be found", 1 },
        { "das verknüpfte modell konnte nicht gefunden werden", 1 },
        { "no se puede encontrar el modelo vincuado", 1 },
        { "não foi possível encontrar o modelo vinculado", 1 },
        { "le modèle lié est introuvable", 1 },
        { "связанная модель не найдена", 1 },
        { "找不到链接模型", 1 },
        { "リンク モデルが見つかりませんでした", 1 },
        { "geometry in the file has extents greater than", 1 },
        { "die geometrie in der datei hat grenzen von mehr als", 1 },
        { "la geometría en el archivo tiene extensiones superiores", 1 },
        { "a geometria no arquivo de vínculo tem um comprimento superior", 1 },
        { "la géométrie du fichier comporte des étendues supérieure", 1 },
        { "протяженность геометрии в файле превышает", 1 },
        { "文件中的几何图形范围超过", 1 },
        { "detected no valid", 6 },
        { "hat keine gültigen elemente", 6 },
        { "detectado elementos no válidos en el espacio", 6 },
        { "detectou elementos inválidos", 6 },
        { "détecté aucun élément correct", 6 },
        { "не обнаружил действительных элементов в пространстве", 6 },
        { "空间内无有效图元", 6 },
        { "読み込みでは、ファイルのペーパー空間に有効な要素が検出されませんでした", 6 },
        { "some numerical data", 8 },
        { "einige numerische daten in der importierten datei", 8 },
        { "el archivo importado contiene datos numérico", 8 },
        { "alguns dados numéricos dentro do arquivo importado", 8 },
        { "certaines données numériques du fichier importé étaient", 8 },
        { "некоторые числовые данные в импортируемом файле вышли за пределы", 8 },
        { "导入文件中的某些数值数据超出范围", 8 },
        { "読み込まれたファイル内の一部の数値データが範囲外でした", 8 }
    };

    /// <summary>
    /// Keys are matched against lowercased titles by containment, and the first match in
    /// enumeration order wins. That makes the broad "revit" key catch any title containing that
    /// word before the others are tried. An empty value starts HookManager's OK, &amp;Close,
    /// &amp;Yes sequence; other values are exact captions, such as "&amp;Continue".
    /// </summary>
    public static Dictionary<string, string> InterceptorMessages = new Dictionary<string, string>
    {
        { "revit", string.Empty },
        { "autodesk desktop connector is not installed", "OK" },
        { "autodesk desktop connector isn't installed", "OK" },
        { "autodesk desktop connector ist nicht installiert", "OK" },
        { "autodesk desktop connector n'est pas installé", "OK" },
        { "autodesk desktop connector no está instalado", "OK" },
        { "autodesk desktop connector não está instalado", "OK" },
        { "программа autodesk desktop connector не установлена", "OK" },
        { "未安装 autodesk desktop connector", "OK" },
        { "autodesk desktop connector がインストールされていません", "OK" },
        { "requested service not available", "OK" },
        { "angeforderter dienst nicht verfügbar", "OK" },
        { "le service demandé est indisponible", "OK" },
        { "el servicio solicitado no está disponible", "OK" },
        { "serviço solicitado não disponível", "OK" },
        { "запрашиваемая служба недоступна", "OK" },
        { "请求的服务不可用", "OK" },
        { "要求したサービスは使用できません", "OK" },
        { "load error", string.Empty },
        { "microsoft .net framework", "&Continue" }
    };
}
