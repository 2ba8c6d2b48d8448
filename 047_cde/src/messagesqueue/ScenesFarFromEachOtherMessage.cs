/*
 * Warning-severity runtime message that carries the far-scenes report for its presenter. Its
 * presenter is created by the matching factory method.
 */
namespace messagesqueue
{
    public class ScenesFarFromEachOtherMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Warning;
        public SceneBuilder.FarScenesReport Data { get; }

        public ScenesFarFromEachOtherMessage(SceneBuilder.FarScenesReport data)
        {
            Data = data;
        }


        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateScenesFarFromEachOtherMessage(this);
        }
    }
}
