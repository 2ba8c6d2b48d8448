// Written from its callers: the properties panel as its hosts drive it.
global using IPropertiesFacade = Properties.IPropertiesFacade;
using AppProfiler;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System;
using UnityEngine.Pool;
using UnityEngine.UI;
using UnityEngine;
using UserProps;
using aux;
using input2;
using ralveto.db;
using static ralveto.Project.Props5.Search.PropertyCondition;
using static ralveto.Project.Props5;
using ui6;
using vim;

namespace Properties
{
    public interface IPropertiesFacade
    {
        event Action OnClose;
        event Action<List<AttribValue>> FindSamePropRequested;
        event Action<List<AttribValue>> CreateNewSearchSetRequested;
        event Action<List<AttribValue>> AddToCurrentSearchSetRequested;
        void SetIsVisible(bool value);
        bool IsActive { get; }
        void Fill(Input2Log log);
        void Consume(IReusableData inputData);
        void ApplyConnection(IPropertiesFacadeConnection propertiesFacadeConnection);
    }
}
