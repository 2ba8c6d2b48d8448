/*
 * Lets the user pair CAD models that have no evvirel link yet with evvirel links that no model
 * uses, or keep each as a new link. Show builds one list row per unmatched CAD item, offering a
 * "New" entry plus the unused links, and each row's index-changed handler writes the choice
 * straight into the shared map item. OK logs the decisions and answers true, while Cancel and
 * window close answer false. Each of these paths clears the rows and the stored callback, so only
 * one answer is sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using amazon.lib;
using BribeRo.Tabs.Overrides;
using ralveto;
using vim;
using Button = System.Windows.Controls.Button;

namespace BribeRo.Tabs
{
    //============================================================================
    /// <summary>
    /// Логика взаимодействия для ModelMergeForm.xaml
    /// </summary>
    public partial class MergeTab
    {
        //--------------------------------------------------------
        public MergeTab()
        {
            InitializeComponent();

            // переопределяем базовые API для корректного измениения размеров окна.
            SizeToContentTabOverride.ApplyTo(this, SizeToContent.WidthAndHeight);
            ResizableTabOverride.ApplyTo(this);
        }

        public delegate void AnswerDelegate(bool resMergeAccept);

        /// <summary>
        /// Both lists are read by Show; the map items are changed in place as the user picks links,
        /// so the caller sees the choices through its own objects.
        /// </summary>
        public class ShowArgs
        {
            public List<EvvirelLinkItem.Group> evvirelLinks;

            public List<CadGroup2EvvirelGroupItem> cadToEvvirelMap;
        }

        //--------------------------------------------------------
        public void Show(ShowArgs args, AnswerDelegate answer)
        {
            // Only CAD entries still without an evvirel group get a row; entries already matched
            // are left out of the form.
            var cadToEvvirelMap = args.cadToEvvirelMap.Where(cad2rev => cad2rev.evvirelGroup==null).ToList();

            // Links that no map entry points to; their order fixes the meaning of every dropdown
            // index.
            var evvirelLinksUnmatched = args.evvirelLinks.Where(item =>
                args.cadToEvvirelMap.All(cad2rev => cad2rev.evvirelGroup != item)).ToList();

            // collect name of evvirel links that may be ambigious.
            var evvirelNames = new List<string> {PellaTia.Resources.New};

            // Names that occur more than once among the free links; for example, two links both
            // named "Level 1" are each listed by the path string of their group's first element
            // instead, so the user can tell them apart.
            var duplicatedEvvirelNameSet = new HashSet<string>(evvirelLinksUnmatched
                .GroupBy(item => item.Name)
                .Where(grp => grp.Count() > 1).Select(grp => grp.Key));

            // Entry i+1 of evvirelNames describes evvirelLinksUnmatched[i], because position 0 is
            // the "New" entry added above.
            evvirelNames.AddRange(evvirelLinksUnmatched.Select(item =>
                duplicatedEvvirelNameSet.Contains(item.Name) ? item.First().Path.ToPathString() : item.Name));

            // Rows are cleared here so that a repeated Show does not keep rows from the previous
            // call.
            Answer = answer;
            merge_items.Clear();

            var duplicatedCadNameSet = new HashSet<string>(cadToEvvirelMap
                .GroupBy(item => item.CadModelShortName)
                .Where(grp => grp.Count() > 1).Select(grp => grp.Key));

            foreach (var cad2evvirelitem in cadToEvvirelMap)
            {
                // Every row starts on index 0, the "New" entry.
                var idx = 0;

                var cadName = cad2evvirelitem.CadModelShortName;

                // need to mark ambigous cad name as fullpath
                var useFullpath = duplicatedCadNameSet.Contains(cadName);
                var cadNameFormatted = useFullpath ? cad2evvirelitem.CadModelPathName : cadName;


                var uiitem = new UICadModelMergeItem(cad2evvirelitem, evvirelNames, idx, cadNameFormatted);

                void OnIndexChanged(UICadModelMergeItem uiitem, int index)
                {
                    // Because of the "New" entry at position 0, index 2, for example, selects
                    // evvirelLinksUnmatched[1].
                    if (index > 0)
                    {
                        // set new matched evvirel link for cad item
                        uiitem.Cad2EvvirelItem.evvirelGroup = evvirelLinksUnmatched[index - 1];

                        // find ui item matched to the same evvirel model
                        UICadModelMergeItem got = merge_items.FirstOrDefault(item=>item!=uiitem && item.Index==index);

                        // Another row already on the same link is put back to index 0, so two rows
                        // do not show the same link.
                        if (got != null)
                        {
                            // set new index to 0
                            got.Index = 0;
                        }
                    }
                    else
                    {
                        // Choosing "New" clears the pairing on the shared map item.
                        uiitem.Cad2EvvirelItem.evvirelGroup = null;
                    }

                }

                // The handler is attached per row and captures evvirelLinksUnmatched and
                // merge_items from this Show call.
                uiitem.OnIndexChanged += OnIndexChanged;

                merge_items.Add(uiitem);
            }

            merge_listview.ItemsSource = merge_items;
        }

        /// <summary>
        /// Writes one log line per row, naming the CAD model by its full path when present, else by
        /// its short name, followed by either the assigned link or a note that it stays new.
        /// </summary>
        void DumpUserModelMergeDecision()
        {
            var sb = new StringBuilder();

            sb.AppendLine("User model merge decision:");

            foreach (var uiitem in merge_items)
            {
                var cadname = uiitem.Cad2EvvirelItem.CadModelPathName ?? uiitem.Cad2EvvirelItem.CadModelShortName;
                var got = uiitem.Cad2EvvirelItem.evvirelGroup;

                if (got != null)
                {
                    var revname = got.Name;
                    sb.AppendLine($"Model \"{cadname}\" is assigned to evvirel link \"{revname}\"");
                }
                else
                {
                    sb.AppendLine($"Model \"{cadname}\" is left as new evvirel link");
                }
            }

            Log.Write(sb.ToString());
        }

        //--------------------------------------------------------
        private void OkButton_OnClick(object sender, EventArgs e)
        {
            // Null means an answer was already given; clearing it before the call stops Cancel or
            // a later close from answering too.
            if (Answer != null)
            {
                var del = Answer;
                Answer = null;
                // Logged before the rows are cleared, since the dump reads them.
                DumpUserModelMergeDecision();
                // Clearing the rows does not undo evvirelGroup values already written to the
                // shared map items by OnIndexChanged, so those changes remain even on Cancel or
                // close.
                merge_items.Clear();
                del(resMergeAccept: true);
            }
        }

        //--------------------------------------------------------
        private void CancelButton_OnClick(object sender, EventArgs e)
        {
            if (Answer != null)
            {
                var del = Answer;
                Answer = null;
                merge_items.Clear();
                del(resMergeAccept: false);
            }
        }

        //--------------------------------------------------------
        internal void OnWindowClosed()
        {
            // Closing the window counts as a cancel unless OK or Cancel already answered.
            if (Answer != null)
            {
                var del = Answer;
                Answer = null;
                merge_items.Clear();
                del(resMergeAccept: false);
            }
        }

        /// <summary>
        /// Pending callback from Show; null once any of the three answer paths has run.
        /// </summary>
        internal AnswerDelegate Answer;

        /// <summary>
        /// Bound to the list view as its items source, so clearing it empties the form;
        /// OnIndexChanged also searches it for a row holding the same choice.
        /// </summary>
        private readonly ObservableCollection<UICadModelMergeItem> merge_items = new ObservableCollection<UICadModelMergeItem>();
    }
}
