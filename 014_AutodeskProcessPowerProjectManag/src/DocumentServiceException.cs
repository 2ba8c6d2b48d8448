/*
 * Exception that carries an ErrorCode, whose ToString becomes the message, plus a case-insensitive
 * map of named string parameters. The parameters can be supplied as tuples at construction, added
 * later with SetParameter, read one at a time, or copied out as a list. Only the third constructor
 * sets IsCloudProject, which is get-only, so it stays false for the other two.
 */
using System;
using System.Collections.Generic;

using System.Security.Principal;
using Microsoft.Win32;


using Autodesk.ProcessPower.PnPProject;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.PnPClient;

using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.DataObjects.Search;
using Autodesk.ProcessPower.DataObjects.SearchCondition; // for LCS metadata factory

using ENOVIA = Autodesk.ProcessPower.MatrixDocServer;
using static Autodesk.ProcessPower.ProjectManager.DocumentServer;
using Microsoft.VisualBasic.FileIO;

using ENOVIAPND = Autodesk.ProcessPower.MatrixDocServer;
using static Autodesk.ProcessPower.ProjectManager.ProjectExtensions;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class DocumentServiceException : System.Exception
    {
        /// <summary>
        /// Parameter keys for the drawing and permission names. Lookups ignore case, so
        /// "drawing_name" finds the same entry.
        /// </summary>
        public const string DWGNAME_PARAM = "DRAWING_NAME";
        public const string PERMISSION_PARAM = "PERMISSION_NAME";

        private Dictionary<string, string> m_params;
        private ErrorCode m_error;

        public DocumentServiceException(ErrorCode error, Exception inner)
            : base(error.ToString(), inner)
        {
            m_error = error;
            m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// pars must be non-null. If two tuples share a name in any casing, the later value
        /// overwrites the earlier one.
        /// </summary>
        public DocumentServiceException(ErrorCode error, List<System.Tuple<string, string>> pars, Exception inner)
            : base(error.ToString(), inner)
        {
            m_error = error;
            m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var par in pars)
            {
                m_params[par.Item1] = par.Item2;
            }
        }

        public DocumentServiceException(ErrorCode error, Exception inner, bool isCloudProject)
            : base(error.ToString(), inner)
        {
            m_error = error;
            m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            IsCloudProject = isCloudProject;
        }
        public ErrorCode Error
        {
            get
            {
                return m_error;
            }
        }

        /// <summary>
        /// An absent name yields null, not empty: TryGetValue replaces the initial empty string
        /// with default on a miss.
        /// </summary>
        public string GetParameter(string name)
        {
            string param = string.Empty;

            m_params.TryGetValue(name, out param);
            return param;
        }

        /// <summary>
        /// Overwrites any value already stored under the same name, ignoring case.
        /// </summary>
        public void SetParameter(string name, string value)
        {
            m_params[name] = value;
        }

        /// <summary>
        /// Returns a new list each time, so changing it does not affect the exception's parameters.
        /// </summary>
        public List<System.Tuple<string, string>> GetParameters()
        {
            List<System.Tuple<string, string>> parameters = new List<System.Tuple<string, string>>();

            foreach (KeyValuePair<string, string> parameter in m_params)
            {
                parameters.Add(new System.Tuple<string, string>(parameter.Key, parameter.Value));
            }

            return parameters;
        }

        public bool IsCloudProject { get; }
    }
}
