/*
 * A settings service for tests. Both current and default options resolve to one shared
 * ApplicationOptionsBase, and saving and loading do nothing.
 */
using aux;
using settings;

namespace TestHelpers
{
    public class MockSettings : SettingsServiceBase
    {
        public static new MockSettings Instance => Singleton<MockSettings>.Instance;

        /// <summary>
        /// Because this is static, every MockSettings shares it, and changes made in one test stay
        /// visible to later ones.
        /// </summary>
        static readonly ApplicationOptionsBase _settingsInstance = new ApplicationOptionsBase();

        public MockSettings()
        {
            CreateInstances();
        }

        protected override ApplicationOptionsBase CreateOptionsInstance()
        {
            return _settingsInstance;
        }

        protected override ApplicationOptionsBase CreateDefaultOptionsInstance()
        {
            return _settingsInstance;
        }

        protected override void SaveCurrentOptions()
        {
        }

        protected override void LoadCurrentOptions()
        {
        }
    }
}
