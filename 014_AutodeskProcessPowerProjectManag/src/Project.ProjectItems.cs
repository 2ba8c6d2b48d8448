/*
 * Reads and writes per-project settings kept as elements and attributes of this project's XML
 * document, keeps a per-user zoom factor in the registry, and builds project item objects from
 * rows of the drawings table reached through DataLinksManager. Every XML accessor calls
 * assertLatestXmlState first, then returns a default or does nothing when Isloaded is false, and
 * setters create missing parent elements on demand. CreateProjectItem(PnPRow) maps a row's PnPType
 * to a concrete item class, and the listing and path-lookup members build their items through it
 * or through GetProjectItem. The xref methods resolve a drawing's local path, read its AutoCAD
 * database from an open document or from disk, and match the xref paths they collect back to
 * project files. Item lookups report exceptions through FireErrorOccurred and return null or an
 * empty list, while the xref methods swallow failures quietly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Autodesk.ProcessPower.PnPProjectManager;
using Autodesk.ProcessPower.PnPObjects;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Common;
using System.Data;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// In PnP, engineering projects are managed individually, or as parts of a master plant
    /// project - PlantProjects. This class represents a part of a plant project, that is, a 
    /// designation discipline involved in a plant project. Ultimately, the deliverable of
    /// a plant project is a set of drawing and project files that are managed through the
    /// DataLinks open architecture for project data management and version control. This class
    /// encapsulates a plant project part and provides methods and attributes for manipulating the 
    /// data in the project that represent a discipline of a plant project.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {

        #region  - OBSOLETED PROPERTIES -

        /// <summary>
        /// Stores an on/off flag for the validation check named by name under ValidationSettings. A
        /// name in either legacy set becomes an attribute of ReportError/AutoCADObject or
        /// ReportError/PnPObject. Any other name is treated as a rule GUID and kept as
        /// EnabledRuleGuids/RuleGuid[Guid=name]/Enabled. Returns false when the project is not
        /// loaded or an element comes back null, otherwise true. GetReportErrorStateString reads
        /// the same layout, so element and attribute names must change in both methods together.
        /// </summary>
        public bool SetReportErrorStateString(string name, bool bValue)
        {
            // Runs before the loaded check, in the same order as every other settings accessor in
            // this class.
            assertLatestXmlState();

            if (!Isloaded())
                return (false);

            // ValidationSettings is looked up as a direct child of the root element and appended
            // there when absent, so the first write on a fresh project builds the whole branch.
            XmlNode xmlNode = DocumentElement.SelectSingleNode("ValidationSettings");
            if (xmlNode == null)
            {
                xmlNode = CreateElement("ValidationSettings");
                DocumentElement.AppendChild(xmlNode);
                if (xmlNode == null)
                    return (false);
            }

            // legacyPnP is only tested when legacyAcad is false, so a name found in both legacy
            // sets is always written to AutoCADObject.
            bool legacyAcad = (s_legacyAcadObjectRESNames.Contains(name));
            bool legacyPnP = (!legacyAcad && s_legacyPnPObjectRESNames.Contains(name));

            //
            // Handle codes in EnabledRuleGuids
            //
            
            if(!legacyAcad && !legacyPnP) 
            {
                // Non-legacy names: the EnabledRuleGuids container is created on first use and
                // reused on later calls.
                XmlNode enabledRuleGuidsNode = xmlNode.SelectSingleNode("EnabledRuleGuids");
                if (enabledRuleGuidsNode == null)
                {
                    enabledRuleGuidsNode = CreateElement("EnabledRuleGuids");
                    if (enabledRuleGuidsNode == null)
                        return (false);
                    xmlNode.AppendChild(enabledRuleGuidsNode);
                }

                // The XPath matches an existing RuleGuid whose Guid child text equals name
                // exactly, including case. On a miss a new RuleGuid with that Guid child is
                // appended, so repeated calls with the same name update one entry rather than
                // adding duplicates.
                XmlNode ruleGuidNode = enabledRuleGuidsNode.SelectSingleNode(String.Format("RuleGuid[Guid='{0}']", name));
                if (ruleGuidNode == null)
                {
                    ruleGuidNode = CreateElement("RuleGuid");
                    if (ruleGuidNode == null)
                        return (false);

                    XmlElement guidNode = CreateElement("Guid");
                    if (guidNode == null)
                        return (false);
                    var guidText = CreateTextNode(name);
                    if (guidText == null)
                        return (false);
                    guidNode.AppendChild(guidText);
                    ruleGuidNode.AppendChild(guidNode);

                    enabledRuleGuidsNode.AppendChild(ruleGuidNode);
                }

                // A new Enabled element is seeded with the text Undefined. The assignment below
                // overwrites it in the same call, so after a true return the text is always true
                // or false.
                var enabledNode = ruleGuidNode.SelectSingleNode("Enabled");
                if (enabledNode == null)
                {
                    enabledNode = CreateElement("Enabled");
                    if (enabledNode == null)
                        return (false);
                    var enabledText = CreateTextNode("Undefined");
                    if (enabledText == null)
                        return (false);
                    enabledNode.AppendChild(enabledText);
                    ruleGuidNode.AppendChild(enabledNode);
                }
                enabledNode.InnerText = bValue ? "true" : "false";

                return (true);

            }

            //
            // Handle legacy codes
            //

            XmlNode reportErrorNode = xmlNode.SelectSingleNode("ReportError");
            // Legacy names: ReportError is created under ValidationSettings when missing.
            if (reportErrorNode == null)
            {
                reportErrorNode = CreateElement("ReportError");
                xmlNode.AppendChild(reportErrorNode);
                if (reportErrorNode == null)
                    return (false);
            }

            // Both the PnPObject and AutoCADObject children are ensured, although only one of them
            // receives the attribute. After any legacy write both elements therefore exist.
            XmlElement pnpObjectNode = (XmlElement)reportErrorNode.SelectSingleNode("PnPObject");
            if (pnpObjectNode == null)
            {
                pnpObjectNode = CreateElement("PnPObject");
                reportErrorNode.AppendChild(pnpObjectNode);
                if (pnpObjectNode == null)
                    return (false);
            }

            XmlElement autoCADObjectNode = (XmlElement)reportErrorNode.SelectSingleNode("AutoCADObject");
            if (autoCADObjectNode == null)
            {
                autoCADObjectNode = CreateElement("AutoCADObject");
                reportErrorNode.AppendChild(autoCADObjectNode);
                if (autoCADObjectNode == null)
                    return (false);
            }

            // The attribute is named by the check name itself, and SetAttribute replaces any value
            // already stored under that name.
            string strValue = bValue ? "true" : "false";
            if (legacyAcad)
            {
                autoCADObjectNode.SetAttribute(name, strValue);
            }
            else
            {
                pnpObjectNode.SetAttribute(name, strValue);
            }
            return (true);
        }

        /// <summary>
        /// Accepts only the fifteen ReportErrorState values listed below and passes each one by its
        /// enum member name. It therefore reads the same legacy attribute that
        /// GetReportErrorStateString reads for that name.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use GetReportErrorStateString.")]
        public bool GetReportErrorState(ReportErrorState enumReportError)
        {
            // Any other enum value returns false, the same result as a disabled check, so a caller
            // cannot tell the two cases apart.
            if(enumReportError != ReportErrorState.eAllEntities 
                && enumReportError != ReportErrorState.eAnnotation 
                && enumReportError != ReportErrorState.eApparentConnection
                && enumReportError != ReportErrorState.eBlock
                && enumReportError != ReportErrorState.eCircle
                && enumReportError != ReportErrorState.eFlowDirectionConflict
                && enumReportError != ReportErrorState.eLine
                && enumReportError != ReportErrorState.eNonTerminatingLine
                && enumReportError != ReportErrorState.eOrphanedAnnotation
                && enumReportError != ReportErrorState.ePolyline
                && enumReportError != ReportErrorState.eSizeMismatch
                && enumReportError != ReportErrorState.eSpecMismatch
                && enumReportError != ReportErrorState.eUnresolvedOffPageArrow
                && enumReportError != ReportErrorState.eFlippedReducer
                && enumReportError != ReportErrorState.eNonReducingReducer)
            {
                return false;
            }

            //
            // Wrap the acceptable enum in a call to the string method so that the legacy
            // behavior is preserved.
            //

            return GetReportErrorStateString(enumReportError.ToString());
        }

        /// <summary>
        /// Reads the flag written by SetReportErrorStateString, with a different default for each
        /// kind of name. A rule GUID is true only when its Enabled text equals true, ignoring case,
        /// so a missing entry or the seeded text Undefined reads as false. A legacy name is true
        /// unless its attribute exists and equals false, ignoring case. Both kinds return false
        /// when the project is not loaded or ValidationSettings is missing.
        /// </summary>
        public bool GetReportErrorStateString(string name)
        {
            assertLatestXmlState();

            if (!Isloaded())
                return (false);

            XmlNode xmlNode = DocumentElement.SelectSingleNode("ValidationSettings");
            if (xmlNode == null)
                return (false);

            // Starts at true so that a legacy name with no stored attribute reads as enabled. The
            // GUID branch overwrites this default.
            bool bValue = true;
            bool legacyAcad = (s_legacyAcadObjectRESNames.Contains(name));
            bool legacyPnP = (!legacyAcad && s_legacyPnPObjectRESNames.Contains(name));

            //
            // Handle codes in EnabledRuleGuids
            //

            if (!legacyAcad && !legacyPnP)
            {
                // One query selects the Enabled sibling of the Guid that equals name. For example,
                // a RuleGuid holding Guid X and Enabled TRUE gives true for name X.
                XmlNode enabledNode = xmlNode.SelectSingleNode(String.Format("EnabledRuleGuids/RuleGuid/Enabled[../Guid='{0}']", name));
                bValue = enabledNode != null && StringComparer.InvariantCultureIgnoreCase.Equals("true", enabledNode.InnerText);
            }

            //
            // Handle legacy codes
            //

            else
            {
                // In the legacy branch a missing ReportError returns false, not the default of
                // true used when only the attribute is absent.
                XmlNode reportErrorNode = xmlNode.SelectSingleNode("ReportError");
                if (reportErrorNode == null)
                    return (false);

                XmlElement pnpObjectNode = (XmlElement)reportErrorNode.SelectSingleNode("PnPObject");
                XmlElement autoCADObjectNode = (XmlElement)reportErrorNode.SelectSingleNode("AutoCADObject");

                // Neither child present also returns false. If only one child is present, a name
                // whose element is absent keeps the default of true.
                if (pnpObjectNode == null && autoCADObjectNode == null)
                    return (false);

                string strValue = string.Empty;
                if (legacyAcad)
                {
                    if (autoCADObjectNode != null && autoCADObjectNode.HasAttribute(name))
                        strValue = autoCADObjectNode.Attributes.GetNamedItem(name).Value;
                }
                else if (pnpObjectNode != null && pnpObjectNode.HasAttribute(name))
                    strValue = pnpObjectNode.Attributes.GetNamedItem(name).Value;

                // For example, an absent attribute leaves strValue empty and gives true, the text
                // False gives false, and any other text such as yes gives true.
                if (!string.IsNullOrEmpty(strValue) && string.Compare(strValue, "false", true) == 0)
                {
                    bValue = false;
                }
            }
            return (bValue);


        }

        /// <summary>
        /// Reads one of five validation trigger flags from attributes of
        /// ValidationSettings/ValidationState. eReport and ePlotPublish default to true when their
        /// attribute is absent, and the other three default to false. An enum value outside the
        /// five, an unloaded project, or a missing element returns false.
        /// </summary>
        public bool GetValidationState(ValidationState enumValState)
        {
            assertLatestXmlState();

            // The enum check runs before Isloaded, so an unsupported value returns false even on a
            // loaded project.
            if (enumValState != ValidationState.eArchiveProject && enumValState != ValidationState.eLoadProject && enumValState != ValidationState.ePlotPublish && enumValState != ValidationState.eRefreshProject && enumValState != ValidationState.eReport)
                return (false);

            if (!Isloaded())
                return (false);

            XmlNode xmlNode = DocumentElement.SelectSingleNode("ValidationSettings");
            if (xmlNode == null)
                return (false);

            // Unlike the setter, this getter never creates the element, so reading leaves the
            // document unchanged.
            XmlElement xmlValStateNode = (XmlElement)xmlNode.SelectSingleNode("ValidationState");
            if (xmlValStateNode == null)
                return (false);

            // bValue is only raised to true below, or set true in the two absent-attribute
            // branches of the switch.
            bool bValue = false;
            string strValue = string.Empty;
            switch (enumValState)
            {
                case (ValidationState.eArchiveProject):
                    {
                        if (xmlValStateNode.HasAttribute("archiveProject"))
                            strValue = xmlValStateNode.Attributes.GetNamedItem("archiveProject").Value;
                    }
                    break;
                // The report trigger is on by default: with no attribute, bValue becomes true and
                // strValue stays empty.
                case (ValidationState.eReport):
                    {
                        if (xmlValStateNode.HasAttribute("report"))
                            strValue = xmlValStateNode.Attributes.GetNamedItem("report").Value;
                        else
                            bValue = true;
                    }
                    break;
                case (ValidationState.eRefreshProject):
                    {
                        if (xmlValStateNode.HasAttribute("refreshProject"))
                            strValue = xmlValStateNode.Attributes.GetNamedItem("refreshProject").Value;
                    }
                    break;
                case (ValidationState.eLoadProject):
                    {
                        if (xmlValStateNode.HasAttribute("loadProject"))
                            strValue = xmlValStateNode.Attributes.GetNamedItem("loadProject").Value;
                    }
                    break;
                // Plot/publish is also on by default when its attribute is missing.
                case (ValidationState.ePlotPublish):
                    {
                        if (xmlValStateNode.HasAttribute("plotPublish"))
                            strValue = xmlValStateNode.Attributes.GetNamedItem("plotPublish").Value;
                        else
                            bValue = true;
                    }
                    break;
                default:
                    {
                        break;
                    }
            }

            // Only the text true, ignoring case, turns a flag on. An attribute holding any other
            // text leaves bValue false, even for eReport and ePlotPublish, because their default
            // of true applies only when the attribute is absent.
            if (!string.IsNullOrEmpty(strValue) && string.Compare(strValue, "true", true) == 0)
            {
                bValue = true;
            }

            return (bValue);
        }

        /// <summary>
        /// Writes true or false to the attribute that matches the enum value, creating
        /// ValidationSettings and ValidationState as needed. Returns false for an enum value
        /// outside the five or an unloaded project, otherwise true. The attribute names must stay
        /// identical to those read by GetValidationState.
        /// </summary>
        public bool SetValidationState(ValidationState enumValState, bool bValue)
        {
            assertLatestXmlState();

            if (enumValState != ValidationState.eArchiveProject && enumValState != ValidationState.eLoadProject && enumValState != ValidationState.ePlotPublish && enumValState != ValidationState.eRefreshProject && enumValState != ValidationState.eReport)
                return (false);

            if (!Isloaded())
                return (false);

            // Creates ValidationSettings the same way SetReportErrorStateString does, so both
            // setters share one settings branch.
            XmlNode xmlNode = DocumentElement.SelectSingleNode("ValidationSettings");
            if (xmlNode == null)
            {
                xmlNode = CreateElement("ValidationSettings");
                DocumentElement.AppendChild(xmlNode);
                if (xmlNode == null)
                    return (false);
            }

            XmlElement xmlValStateNode = (XmlElement)xmlNode.SelectSingleNode("ValidationState");
            if (xmlValStateNode == null)
            {
                xmlValStateNode = CreateElement("ValidationState");
                xmlNode.AppendChild(xmlValStateNode);
                if (xmlValStateNode == null)
                    return (false);
            }

            // Values are always stored in lowercase. The getter compares ignoring case, so
            // hand-edited TRUE also reads as on.
            string strValue = bValue ? "true" : "false";
            switch (enumValState)
            {
                case (ValidationState.eArchiveProject):
                {
                    xmlValStateNode.SetAttribute("archiveProject", strValue);
                    break;
                }
                case (ValidationState.eReport):
                {
                    xmlValStateNode.SetAttribute("report", strValue);
                    break;
                }
                case (ValidationState.eRefreshProject):
                {
                    xmlValStateNode.SetAttribute("refreshProject", strValue);
                    break;
                }
                case (ValidationState.eLoadProject):
                {
                    xmlValStateNode.SetAttribute("loadProject", strValue);
                    break;
                }
                case (ValidationState.ePlotPublish):
                {
                    xmlValStateNode.SetAttribute("plotPublish", strValue);
                    break;
                }
                default:
                {
                    break;
                }
            }
            return (true);
        }

        #endregion

        /// <summary>
        /// Per-user value kept as a string in the registry key named by sRegUserFixedProfile, not
        /// in the project XML, so all projects share it. The getter returns the stored value when
        /// it parses and lies in the closed range 0 to 1. A parsed value outside that range is
        /// reset in the registry to 0.6. Any other outcome, including a missing value or a registry
        /// error, returns 0.6.
        /// </summary>
        public static float InteractiveZoomFactor
        {
            get
            {
                try
                {
                    // Registry.GetValue returns null when the key is missing and the supplied
                    // empty default when only the value is missing, and both fail the check below.
                    // A non-string value makes the cast throw, and the catch turns that into the
                    // 0.6 default.
                    var strValue = (string)Registry.GetValue(Project.sRegUserFixedProfile, "InteractiveZoomFactor", "");
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        float floatZoomFactor;
                        // TryParse uses the current culture, as does value.ToString() in the
                        // setter, so text written on one machine parses back under the same
                        // culture settings.
                        if (float.TryParse(strValue, out floatZoomFactor))
                        {
                            var min = 0.0F;
                            var max = 1.0F;
                            // Both ends are inclusive: 0 and 1 are returned as stored, while 1.5
                            // fails the test and triggers the reset below.
                            if (floatZoomFactor.CompareTo(min) >= 0 && floatZoomFactor.CompareTo(max) <= 0)
                            {
                                return floatZoomFactor;
                            }
                            else
                            {
                                // After this reset the getter still falls through and returns 0.6,
                                // the same value it just wrote.
                                Registry.SetValue(Project.sRegUserFixedProfile, "InteractiveZoomFactor", "0.6");
                            }
                        }
                    }
                }
                catch
                {
                    // If this error occurs, then it simply means that the zoom factor
                    // has not been set yet.
                }

                // Fallback for an empty, unparsable, out-of-range or unreadable registry value.
                return (0.6F);
            }

            set
            {
                var min = 0.0F;
                var max = 1.0F;
                // Out-of-range values are ignored without error, and the registry keeps whatever
                // it held before.
                if (value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0)
                {
                    Registry.SetValue(Project.sRegUserFixedProfile, "InteractiveZoomFactor", value.ToString());
                }
            }
        }

        /// <summary>
        /// Gets the Interactive Viewer Zoom Factor, which determines how much zoom is 
        /// applied for each click of the mouse scroll wheel.
        /// </summary>
        public virtual float GetZoomFactor()
        {
            // The base implementation returns the shared registry value, and subclasses can
            // override it to supply their own.
            return InteractiveZoomFactor;
        }

        /// <summary>
        /// Stored as the workHistory attribute of GeneralSettings and converted by the
        /// GetWorkHistoryPromptType helpers. The getter returns eUnknown when the project is not
        /// loaded, GeneralSettings is absent, or the attribute is absent. The setter writes only
        /// when the project is loaded and ValidateWorkHistoryPromptType accepts the value;
        /// otherwise it does nothing.
        /// </summary>
        public WorkHistoryPromptType WorkHistoryPromptType
        {
            get
            {
                assertLatestXmlState();

                if (!Isloaded())
                    return (WorkHistoryPromptType.eUnknown);

                XmlElement xmlNode = (XmlElement)DocumentElement.SelectSingleNode("GeneralSettings");
                if (xmlNode == null)
                    return (WorkHistoryPromptType.eUnknown);

                if (xmlNode.HasAttribute("workHistory"))
                    return (GetWorkHistoryPromptTypeEnumFromString(xmlNode.Attributes.GetNamedItem("workHistory").Value));

                return (WorkHistoryPromptType.eUnknown);
            }
            set
            {
                assertLatestXmlState();

                // The setter has no return value, so a rejected value or an unloaded project
                // leaves the document unchanged without any signal to the caller.
                if (Isloaded() && ValidateWorkHistoryPromptType(value))
                {
                    XmlElement xmlNode = (XmlElement)DocumentElement.SelectSingleNode("GeneralSettings");
                    if (xmlNode == null)
                    {
                        xmlNode = CreateElement("GeneralSettings");
                        DocumentElement.AppendChild(xmlNode);
                    }
                    xmlNode.SetAttribute("workHistory", GetWorkHistoryPromptTypeStringFromEnum(value));
                }
            }
        }

        /// <summary>
        /// Tests for the presence of any DrawingAutogen properties inside the Project settings file.
        /// </summary>
        public bool HasDefinedDrawingAutogenProperties
        {
            get
            {
                assertLatestXmlState();

                if (!Isloaded())
                    return false;

                // The path is absolute, so it is evaluated from the document root even though it
                // is run on DocumentElement. It counts DrawingAutogenItem elements only when the
                // root element is named Project.
                string xPath = "/Project/DrawingAutogen/DrawingAutogenItem";
                XmlNodeList xmlNodes = DocumentElement.SelectNodes(xPath);
                if (xmlNodes == null)
                    return (false);

                // An empty result gives false, and a single item is enough for true.
                return (xmlNodes.Count > 0);
            }
        }

        /// <summary>
        /// Offset kept in the annotationOffsetDistance attribute of GeneralSettings, with 1.0
        /// returned when the project is not loaded or the attribute is missing.
        /// </summary>
        public float AnnotationOffsetDistance
        {
            get
            {
                assertLatestXmlState();

                float offsetDistance = 1.0F;
                if (Isloaded())
                {
                    // The getter uses the absolute path /Project/GeneralSettings, while the setter
                    // below finds the first GeneralSettings element anywhere in the document
                    // through //.
                    XmlElement uxmlCommonSettings = (XmlElement)this.SelectSingleNode("/Project/GeneralSettings");
                    if (uxmlCommonSettings != null && uxmlCommonSettings.HasAttribute("annotationOffsetDistance"))
                    {
                        // On a parse failure TryParse sets offsetDistance to 0, so an unreadable
                        // attribute yields 0 rather than the 1.0 default.
                        float.TryParse(uxmlCommonSettings.Attributes["annotationOffsetDistance"].Value, out offsetDistance);
                    }
                }
                return offsetDistance;
            }
            set
            {
                assertLatestXmlState();

                if (Isloaded())
                {
                    XmlElement docElem = DocumentElement;
                    XmlElement xmlNode = (XmlElement)docElem.SelectSingleNode("//GeneralSettings");
                    if (xmlNode == null)
                    {
                        xmlNode = CreateElement("GeneralSettings");
                        docElem.AppendChild(xmlNode);
                    }
                    // The value is written whether or not the attribute already exists.
                    if (xmlNode != null)
                    {
                        // value.ToString() uses the current culture, which matches the
                        // culture-sensitive TryParse in the getter.
                        xmlNode.SetAttribute("annotationOffsetDistance", value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Without an owning plant project or its document service, returns the file's own
        /// ResolvedFilePath. Otherwise the document service maps the file to its local path. The
        /// path lookups and xref methods below call this so that their comparisons use the same
        /// local paths.
        /// </summary>
        public string GetLocalResolvedFilePath(PnPProjectFile file)
        {
            // encapsulate localization of file transparently to the caller
            if (OwnerPlantProject == null || OwnerPlantProject.DocumentService == null)
            {
                return (file.ResolvedFilePath);
            }

            return OwnerPlantProject.DocumentService.LocalResolvedFilePath(file);
        }

        /// <summary>
        /// Folder counterpart of GetLocalResolvedFilePath, with the same fallback to the folder's
        /// own ResolvedFolderPath.
        /// </summary>
        public string GetLocalResolvedFolderPath(PnPProjectFolder folder)
        {
            // encapsulate localization of file transparently to the caller
            if (OwnerPlantProject == null || OwnerPlantProject.DocumentService == null)
            {
                return (folder.ResolvedFolderPath);
            }

            return OwnerPlantProject.DocumentService.LocalResolvedFolderPath(folder);
        }

        /// <summary>
        /// Turns an xref path stored in a drawing into a full path. If the xref path contains both
        /// this project's name and its relative drawing directory, the text from the drawing
        /// directory onward is joined to ProjectDirectory. For example, with name P1, relative
        /// directory Dwgs and ProjectDirectory C:\New\P1, the xref path D:\Old\P1\Dwgs\y.dwg
        /// becomes C:\New\P1\Dwgs\y.dwg. Otherwise the xref path is resolved against the folder of
        /// ownerPath.
        /// </summary>
        public string GetXrefLocalResolvedPath(string ownerPath, string xrefPath)
        {
            string xrefResolvedPath = string.Empty;

            int iProjectNameIndex        = xrefPath.IndexOf(this.ProjectName);
            int iProjectDwgDirectoryEnd = xrefPath.IndexOf(this.ProjectDwgDirectoryRelative);

            // Both indices must be greater than 0, so a match at the very start of xrefPath does
            // not count and that path takes the relative branch below.
            if ((iProjectNameIndex > 0) && (iProjectDwgDirectoryEnd > 0))
            {
                xrefPath = xrefPath.Substring(iProjectDwgDirectoryEnd);

                xrefResolvedPath = System.IO.Path.Combine(ProjectDirectory, xrefPath);
            }
            else
            {
                // For example, owner C:\A\B\x.dwg with xref ..\y.dwg gives C:\A\y.dwg, because
                // GetFullPath collapses the .. segment. The project branch above does not
                // normalize its result this way.
                xrefResolvedPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ownerPath), xrefPath));
            }

            return xrefResolvedPath;
        }

        #region  - CREATE -

        /// <summary>
        /// Looks up the drawings-table row by primary key and passes it to the row overload, which
        /// returns null for a null row. Exceptions, including a missing table, are reported through
        /// FireErrorOccurred and give null.
        /// </summary>
        public virtual PnPProjectItem CreateProjectItem(int id)
        {
            if (DataLinksManager == null)
                return (null);

            try
            {
                PnPRow row = DataLinksManager.GetPnPDatabase().Tables[DRAWINGSTABLE].Rows.Find(id);
                return (CreateProjectItem(row));
            }
            catch (Exception ex)
            {
                var args    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        public virtual PnPProjectItem CreateProjectItem(Guid guid)
        {
            if (DataLinksManager == null)
                return (null);

            try
            {
                // Filters on the PnPGuid column, using the guid as an SQL literal. A row is used
                // only when exactly one matches, so zero or several matches return null without
                // raising an error event.
                PnPRow[] rows = DataLinksManager.GetPnPDatabase().Tables[DRAWINGSTABLE].Select(String.Format("{0}={1}",PnPDatabase.ToSQLIdentifier("PnPGuid") , PnPDatabase.ToSQLLiteral(guid)));
                if (rows != null && rows.Length == 1)
                    return (CreateProjectItem(rows[0]));
            }
            catch (Exception ex)
            {
                var args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        /// <summary>
        /// The only place that turns a drawings-table row into an item object: the PnPType column
        /// selects PnPProjectDrawing, PnPProjectFolder, PnPProjectMiscItem or PnPProjectSpecItem.
        /// Every listing and lookup member here that builds items from rows depends on it.
        /// </summary>
        public virtual PnPProjectItem CreateProjectItem(PnPRow row)
        {
            if (row == null)
                return (null);

            try
            {
                // Get the item type, added in SP1. Default to DWG for pre-SP1 databases.
                object pnpType  = row["PnPType"];
                string strType  = "DWG";
                PnPProjectItem  item = null;

                // A DBNull PnPType keeps the DWG default, so rows with no type value become
                // drawings.
                if (!Convert.IsDBNull(pnpType))
                {
                    strType = Convert.ToString(pnpType);
                }

                // This determines which type of item to instantiate based on the item record that we read.
                // This should always be the ONLY place where PnPProjectItems are instantiated.
                if (string.Compare(strType, "DWG", StringComparison.Ordinal) == 0)
                {
                    item = new PnPProjectDrawing(this, row);
                }
                else if (string.Compare(strType, "FOLDER", StringComparison.Ordinal) == 0)
                {
                    item = new PnPProjectFolder(this, row);
                }
                else if (string.Compare(strType, "MISC", StringComparison.Ordinal) == 0)
                {
                    item = new PnPProjectMiscItem(this, row);
                }
                else if (string.Compare(strType, "SPEC", StringComparison.Ordinal) == 0)
                {
                    item = new PnPProjectSpecItem(this, row);
                }

                return (item);
            }
            catch (Exception ex)
            {
                var args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        #endregion

        #region  - FIND -

        /// <summary>
        /// Returns null for a null or empty guid. GetItemId maps the string to a row id, and only a
        /// positive id is looked up. A missing DataLinksManager therefore yields -1 and returns
        /// null, as does any id of 0 or below.
        /// </summary>
        public PnPProjectItem FindProjectItem(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return (null);

            try
            {
                int driId = DataLinksManager != null ? DataLinksManager.GetItemId(guid) : -1;

                if (driId > 0)
                {
                    return GetProjectItem(driId);
                }
            }
            catch (Exception ex)
            {
                var args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        /// <summary>
        /// Delegates straight to GetProjectItem, without the error-event wrapper used by the string
        /// overload.
        /// </summary>
        public PnPProjectItem FindProjectItem(int id)
        {
            return GetProjectItem(id);
        }

        public PnPProjectItem FindProjectItem(Guid guid)
        {
            return GetProjectItem(guid);
        }

        #endregion

        #region  - GETTERS -

        /// <summary>
        /// Returns top-level items only: the filter keeps rows whose parent-GUID column is empty or
        /// null, so items nested under a folder are left out. Each access builds a new list of new
        /// item objects. Rows the factory cannot map are skipped, and on an exception the items
        /// gathered so far are returned after the error event fires.
        /// </summary>
        public List<PnPProjectItem> ProjectItems
        {
            get
            {
                List<PnPProjectItem> loutProjectItemList = new List<PnPProjectItem>();

                try
                {
                    var table   = this.DataLinksManager.GetPnPDatabase().Tables[DRAWINGSTABLE];
                    // The same column is named twice because an empty string and a database null
                    // both count as having no parent.
                    var strBase = string.Format("{0}='' or {1} is null", PnPDatabase.ToSQLIdentifier(DWGPARENTGUIDPROP), PnPDatabase.ToSQLIdentifier(DWGPARENTGUIDPROP));
                    var items   = table.Select(strBase);
                    if (items != null)
                    {
                        foreach (PnPRow row in items)
                        {
                            PnPProjectItem pnpProjectItem = CreateProjectItem(row);
                            if (pnpProjectItem != null)
                            {
                                loutProjectItemList.Add(pnpProjectItem);
                            }
                        }
                    }    
                }
                catch(Exception ex)
                {
                    var args    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                    FireErrorOccurred(args);
                }
                return loutProjectItemList;
            }
        }

        /// <summary>
        /// Collects items of ProjectFileItemType and keeps only those that are PnPProjectFile
        /// instances. On an exception the error event fires and the files found so far are
        /// returned.
        /// </summary>
        public virtual List<PnPProjectFile> ProjectFiles
        {
            get
            {
                List<PnPProjectFile> files = new List<PnPProjectFile>();
                try
                {
                    var items = GetProjectItemsByType(ProjectFileItemType);
                    foreach (PnPProjectItem item in items)
                    {
                        PnPProjectFile file = item as PnPProjectFile;
                        if (file != null)
                            files.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    var args    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                    FireErrorOccurred(args);
                }
                return (files);
            }
        }

        /// <summary>
        /// Searches in two passes, so a project-relative name match anywhere in the list wins over
        /// a resolved-path match on an earlier file. Both passes ignore case, and fpath is compared
        /// as given, without normalizing separators or .. segments. Returns null when nothing
        /// matches.
        /// </summary>
        public PnPProjectFile FindProjectFileByPath(string fpath)
        {
            try
            {
                // ProjectFiles builds a new list on each read, so it is read once here and both
                // passes use the same list.
                var files = ProjectFiles;

                // Pass 1 - best check first - compare project-relative paths
                foreach (var file in files)
                {
                    if (string.Compare(file.RelativeFileName, fpath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return file;
                    }
                }

                // Pass 2 - check against resolved file paths
                foreach (var file in files)
                {
                    // Compares against the local resolved path, so a path that points at the local
                    // copy of a file also matches.
                    if (string.Compare(this.GetLocalResolvedFilePath(file), fpath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return file;
                    }
                }
            }
            catch (Exception ex)
            {
                var args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        /// <summary>
        /// Finds a PnP project folder item by one of two methods:
        /// 1) first, searches for a matching folder by comparing project-relative paths
        /// 2) second, searches for a matching folder by comparing resolved full path
        /// </summary>
        /// <param name="fpath"></param>
        /// <returns></returns>
        public PnPProjectFolder FindProjectFolderByPath(string fpath)
        {
            // ProjectItems-style lookup for folders. It queries FOLDER items directly rather than
            // through ProjectFileItemType and keeps only PnPProjectFolder instances in each pass.
            try
            {
                var items = GetProjectItemsByType("FOLDER");

                // Pass 1 - best check first - compare project-relative paths
                foreach (var pitem in items)
                {
                    PnPProjectFolder folder = pitem as PnPProjectFolder;
                    if (folder != null)
                    {
                        // Pass 1
                        if (string.Compare(folder.RelativeFolderPath, fpath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return folder;
                        }
                    }
                }

                // Pass 2 - check against resolved folder paths
                foreach (var pitem in items)
                {
                    PnPProjectFolder folder = pitem as PnPProjectFolder;
                    if (folder != null)
                    {
                        // Pass 2
                        if (string.Compare(GetLocalResolvedFolderPath(folder), fpath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return folder;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                var args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(args);
            }
            return (null);
        }

        /// <summary>
        /// Type code that ProjectFiles queries. The base returns DWG, and subclasses can override
        /// it to list another kind of file item.
        /// </summary>
        public virtual string ProjectFileItemType { get { return "DWG"; } }

        /// <summary>
        /// Lists the project files that pfile attaches as xrefs. Each tuple holds the matched
        /// project file, the tag XREF, true for an attached xref or false for an overlay, and true
        /// when no block reference uses the xref. Returns an empty list when the file is absent, is
        /// not a .dwg, or cannot be read.
        /// </summary>
        public virtual List<Tuple<PnPProjectFile, string, bool, bool>> SelectRelatedProjectFiles(PnPProjectFile pfile)
        {
            List<Tuple<PnPProjectFile, string, bool, bool>> relatedFiles = new List<Tuple<PnPProjectFile, string, bool, bool>>();

            List<Tuple<string, bool, bool>> xrefs = null;
            string fpath = GetLocalResolvedFilePath(pfile);

            // Check for the existence of the project file, and bail out if it is not present
            if (!FileExistsChecker.FileExists(fpath, 3000))
            {
                return relatedFiles;
            }

            // Only bother with DWG files for this
            if (!fpath.ToLower().EndsWith(".dwg"))
            {
                return relatedFiles;
            }

            // If the file is currently open, read the database and collect xrefs.
            // Otherwise, open and read the file and collect its xrefs
            try
            {
                // When the drawing is open in the editor, its in-memory database is read instead
                // of the file on disk. The name match ignores case.
                var docMgr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                Autodesk.AutoCAD.DatabaseServices.Database db = null;
                bool bAttached = false;
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in docMgr)
                {
                    if (string.Compare(doc.Name, fpath, true) == 0)
                    {
                        db = doc.Database;
                        xrefs = CollectXrefsForDatabase(db);
                        bAttached = true;
                        break;
                    }
                }

                if (!bAttached)
                {
                    try
                    {
                        // Database(false, true) creates an empty database with no document
                        // attached. ReadDwgFile fills it from disk with read sharing, and the
                        // using block disposes it once the xrefs are collected.
                        using (db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                        {
                            db.ReadDwgFile(fpath, System.IO.FileShare.Read, true, null);

                            xrefs = CollectXrefsForDatabase(db);
                        }
                    }
                    catch
                    {
                        // It may seem silly to swallow these, but we really don't care about failures
                        // reading the DWG file, only about success. If the file can be read, then the
                        // xrefs are stored and can be included in the returned collection.
                    }
                }

                // Fill in a list of related attachments
                if (xrefs != null)
                {
                    // Each xref is matched against the parts of the owning plant project in turn,
                    // or against this project alone when there is no owner. The first part that
                    // knows the resolved path wins, so each xref adds at most one entry.
                    foreach (var xref in xrefs)
                    {
                        // Since we can have a plant project having multiple disciplines, we search
                        // all the project parts in the project to resolve the right xref path

                        foreach (Project part in (OwnerPlantProject != null ? (System.Collections.IEnumerable)OwnerPlantProject.ProjectParts : new Project[] { this }))
                        {
                            // Each part resolves the path itself, because GetXrefLocalResolvedPath
                            // uses that part's own project name and drawing directory.
                            string xrefResolvedPath = part.GetXrefLocalResolvedPath(fpath, xref.Item1);

                            // Use this method, because source project doesn't have entry to these disciplines if we are copying from disc project
                            PnPProjectFile relatedPFile = part.GetDwgByLocalResolvedPath(xrefResolvedPath);
                            // An xref that no part recognizes is left out of the result.
                            if (relatedPFile != null)
                            {
                                relatedFiles.Add(new Tuple<PnPProjectFile, string, bool, bool>(relatedPFile, "XREF", xref.Item2, xref.Item3));
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // SUPPRESS 
            }

            return relatedFiles;
        }

        /// <summary>
        /// Walks every block table record inside one OpenCloseTransaction and keeps loaded xref and
        /// overlay definitions, skipping layouts and anonymous blocks. Each result holds PathName
        /// as stored in the drawing, true for an attached xref or false for an overlay, and true
        /// when no block reference points to the definition. The caller owns db; this method only
        /// reads it.
        /// </summary>
        protected List<Tuple<string, bool, bool>> CollectXrefsForDatabase(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            var xrefs = new List<Tuple<string, bool, bool>>();

            // OpenCloseTransaction opens objects directly rather than through the database's
            // transaction manager, so it also works on a side database that has no document.
            using (var txn = new Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction())
            {
                using (Autodesk.AutoCAD.DatabaseServices.BlockTable bt
                           = txn.GetObject(db.BlockTableId,
                               Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead,
                               false)
                           as Autodesk.AutoCAD.DatabaseServices.BlockTable)
                {
                    foreach (var objid in bt)
                    {
                        using (var btr = txn.GetObject(
                                   objid,
                                   Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead,
                                   false)
                                   as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        {
                            if (btr.IsAnonymous || btr.IsLayout)
                                continue; // It is a layout or anonymous block

                            if (!btr.IsFromExternalReference
                                && !btr.IsFromOverlayReference)
                                continue; // Not an xref

                            // Unloaded xrefs are skipped entirely, so they never appear in the
                            // related-file list.
                            if (btr.IsUnloaded)
                                continue; // Unloaded xref

                            // Assume xref is referenced unless no block reference points to it
                            var isUnreferenced = false;

                            // At this point we know it is some kind of external reference (eg overlay) that
                            // has been loaded for this database, but we need to know whether it's still
                            // being referenced by anything. This condition is reported with the xref.
                            try
                            {
                                // Only direct references are counted, and a null or empty result
                                // marks the xref as unreferenced. If the call throws, the xref is
                                // still listed and reported as referenced.
                                var refs
                                    = btr.GetBlockReferenceIds(true, false);
                                if (refs == null || refs.Count == 0)
                                {
                                    isUnreferenced = true;
                                }

                            }
                            catch
                            {
                                // Do nothing if the method fails. In most of these failure cases, the drawing is not opened
                            }

                            // Collect a tuple of information for the xref - path, primary, unreferenced
                            xrefs.Add(new Tuple<string, bool, bool>(
                                btr.PathName,
                                !btr.IsFromOverlayReference, // Primary if it is not an overlay!
                                isUnreferenced));
                        }
                    }
                }

                // Commit ends the transaction normally; everything was opened for read, so the
                // drawing is not changed.
                txn.Commit();
            }

            return xrefs;
        }

        /// <summary>
        /// Lists the non-DWG attachments of a drawing, as built by CollectNonDwgXrefsForDatabase.
        /// Only PnPProjectDrawing items are handled. Any other item, a missing file or a non-.dwg
        /// path returns an empty list.
        /// </summary>
        public virtual List<Tuple<string, string>> SelectExternalReferencedFiles(PnPProjectFile pfile)
        {
            List<Tuple<string, string>> xrefs = new List<Tuple<string, string>>();

            // Can only handle DWGs at present...
            if (!(pfile is PnPProjectDrawing))
            {
                return xrefs;
            }

            string fpath = GetLocalResolvedFilePath(pfile);

            // Check for the existence of the project file, and bail out if it is not present
            if (!FileExistsChecker.FileExists(fpath, 3000))
            {
                return xrefs;
            }

            // Only bother with DWG files for this
            if (!fpath.ToLower().EndsWith(".dwg"))
            {
                return xrefs;
            }

            // If the file is currently open, read the database and collect xrefs.
            // Otherwise, open and read the file and collect its xrefs
            try
            {
                var docMgr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                bool bAttached = false;
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in docMgr)
                {
                    if (string.Compare(doc.Name, fpath, true) == 0)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

                        // An open document's in-memory database is read, and its result replaces
                        // the empty default list.
                        xrefs = CollectNonDwgXrefsForDatabase(fpath, db);
                        bAttached = true;
                        break;
                    }
                }

                if (!bAttached)
                {
                    // db is declared outside the try so the catch can dispose it when ReadDwgFile
                    // or the collector throws. It is cleared after Dispose on success, so only a
                    // failure path reaches the dispose call in the catch.
                    Autodesk.AutoCAD.DatabaseServices.Database db = null;
                    try
                    {
                        // This database is disposed once the references are collected, or when reading fails.
                        db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true);
                        db.ReadDwgFile(fpath, System.IO.FileShare.Read, true, null);

                        // Collect a list of non-DWG type attached references
                        xrefs = CollectNonDwgXrefsForDatabase(fpath, db);
                        db.Dispose();
                        db = null;
                    }
                    catch (Exception)
                    {
                        // It almost seems silly to catch this, but we really don't care
                        // whether it fails or not (just return quietly!)
                        if (db != null)
                        {
                            db.Dispose();
                        }
                    }
                }
            }
            catch
            {
                // SUPPRESS ALL EXCEPTIONS
            }

            // On any suppressed failure the caller gets the empty list, or whatever the collector
            // returned before the failure.
            return xrefs;
        }

        #endregion
    }
}
