/*
 * Keeps a stack of open scenes and exposes the top one as CurrentScene. Pop finishes and closes
 * the current scene and then falls back to the previous one.
 */
namespace Evvirel
{
    using System.Collections.Generic;
    using System.Linq;

    class SceneManager
    {
        public AutoCADScene CurrentScene;

        private readonly Stack<AutoCADScene> _sceneStack = new Stack<AutoCADScene>();
        private readonly vimexp.Project _project;

        public SceneManager(vimexp.Project proj)
        {
            _project = proj;
        }

        public void Push(AutoCADScene scene)
        {
            CurrentScene = scene;
            _sceneStack.Push(scene);
        }

        public Stack<string> GiveNamesStack(string sceneName)
        {
            var names = new Stack<string>();
            // Stack enumerates from the top, so Reverse feeds the oldest scene first. With A then
            // B pushed and sceneName C, the result pops as C, B, A.
            foreach (var stackedScene in _sceneStack.Reverse())
            {
                names.Push(stackedScene.SceneName);
            }
            if (sceneName != null)
                names.Push(sceneName);

            return names;
        }

        /// <summary>
        /// The project is told DoneEntity even when there is no current scene. Afterwards
        /// CurrentScene is the new top, or null once the stack is empty.
        /// </summary>
        public AutoCADScene Pop()
        {
            if (CurrentScene != null)
            {
                CurrentScene.Done();
                CurrentScene.Close(false);
                _sceneStack.Pop();
            }

            _project.nodesEntities.DoneEntity();

            CurrentScene =
                _sceneStack.Count == 0
                    ? null
                    : _sceneStack.Peek();

            return CurrentScene;
        }
    }
}
