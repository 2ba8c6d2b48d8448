/*
 * Declares the session handle that DocumentServer.LogIn returns and one SignIn overload accepts.
 * It reports login state, user identity, connection string and latency, checks permissions, closes
 * sessions and offers folder and cloud project browsing. The browse methods chain by type: hubs
 * lead to projects, and projects lead to sub-folders, plant project folders and DocProject arrays.
 */
using System.Collections.Generic;


namespace Autodesk.ProcessPower.ProjectManager
{
    public interface DocLogIn
    {
        bool LoggedIn { get; }
        void Close();
        string ConnectionString { get; }
        string UserId { get; }
        string ServerUserId { get; }
        int Latency { get; }
        void CloseAll();
        bool HasPermission(AccessPermission perm);
        string SelectDocFolder(string caption);

        /// <summary>
        /// EditorBrowsable Never hides these members from IntelliSense and Browsable false hides
        /// them from property grids; both still compile and run when called directly.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        List<DocA360Project> SelectA360Projects(string whatever, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        List<DocA360Hub> SelectA360Hubs(string whatever, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        List<DocA360Project> SelectA360ProjectsFromHub(DocA360Hub hub, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        DocProject[] SelectDocProjects(DocA360Project a360Project, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        List<DocA360Project> SelectA360ProjectSubFolders(DocA360Project docPrj, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        List<string> SelectPlantProjectFolders(DocA360Project a360Project, System.Threading.CancellationToken ct=default(System.Threading.CancellationToken));
    }
}
