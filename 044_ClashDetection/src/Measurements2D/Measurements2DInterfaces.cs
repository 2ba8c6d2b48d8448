// Written from their callers: the 2D measurement tool's creation submodes and its inspector panel.
global using ICreationSubmode = Measurements2D.ICreationSubmode;
global using IMeasurementInspector = Measurements2D.IMeasurementInspector;
using System;
using input2;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace Measurements2D
{
    public interface ICreationSubmode
    {
        void Activate();
        void Close();
        bool PressPrimary(Vector2 mouse);
        void PressUpPrimary();
        bool RightClick(Vector2 mouse);
        void Consume(IReusableData inputData);
    }

    public interface IMeasurementInspector
    {
        event Action<bool> OnToggleTotalLengthChangeValue;
        event Action<bool> OnToggleSegmentsLengthChangeValue;
        event Action<bool> OnToggleDrawLabelInsideShapeChangeValue;
        event Action<ColorTypeEnum> OnColorChanged;
        event Action OnCloseClicked;
        event Action OnDeleteClicked;
        bool IsActive { get; }
        void EnableToggleTotalLength(bool value);
        void EnableToggleSegmentsLength(bool value);
        void EnableToggleDrawLabelInsideShape(bool value);
        void SetIsVisible(bool value);
        void OpenWithShape(MPMeasurement shape, bool canDelete);
        void Consume(IReusableData inputData);
    }
}
