/*
 * Pairs a selected scene object with an entity identifier in two read-only fields, both set once
 * by the constructor.
 */
using JetBrains.Annotations;
using static ralveto.Project.Props5;

namespace RulerSystem {
    [PublicAPI]
    public class MeasureObject {
        public readonly NN<SceneBuilder.Obj> SelectedObj;
        public readonly ralveto.Project.Props5.EntityID Entity;

        public MeasureObject(NN<SceneBuilder.Obj> selectedObj, ralveto.Project.Props5.EntityID entity) {
            SelectedObj = selectedObj;
            Entity = entity;
        }
    }
}
