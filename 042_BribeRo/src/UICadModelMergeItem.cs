/*
 * Holds one row for choosing a target scene index for a CAD group item. The tooltip is computed
 * once, in the constructor. Setting Index raises OnIndexChanged first and then PropertyChanged,
 * and only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SharedGui.Extensions;
using vim;

namespace BribeRo
{
    public class UICadModelMergeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns the index field directly, so construction raises no events.
        /// </summary>
        public UICadModelMergeItem(CadGroup2EvvirelGroupItem cad2evvirelItem, List<string> evvirelSceneNames, int index, string cadModelUiName)
        {
            Cad2EvvirelItem = cad2evvirelItem;
            EvvirelSceneNames = evvirelSceneNames;
            this.index = index;
            CadSceneName = cadModelUiName;
            Tooltip = cad2evvirelItem.GetUiTooltip();
        }

        

        public CadGroup2EvvirelGroupItem Cad2EvvirelItem { get; }
        public List<string> EvvirelSceneNames { get; }

        public event Action<UICadModelMergeItem, int> OnIndexChanged;

        public string CadSceneName { get; }

        public string Tooltip { get; }

        private int index;

        public int Index
        {
            get => index;
            set
            {
                // An equal value returns early, so neither event fires.
                if (index == value)
                    return;
                index = value;
                OnIndexChanged(this, value);
                RaisePropertyChanged(nameof(Index));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        #region notification

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
