using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows.tree {
    public class WindowsNode:MonoBehaviour {
        [SerializeField] RectTransform rt;
        public RectTransform RectTransform => rt;

        /// Borders are never hidden. When we want to hide neighbour views we
        /// hide the border as well, which causes both to expand the rest of
        /// the neighbours.
        public bool IsBorder => BorderView!=null;

        public WindowsNode Parent { get; private set; }
        public List<WindowsNode> Children { get; private set; }=new List<WindowsNode>();
        public NodeLayout Layout { get; private set; }
        public bool Visible { get; private set; }=true;
        public IPanel3D_UI Window { get; private set; }
        public NodeBorderView BorderView { get; private set; }
        [SerializeField] LayoutElement layoutElement;

        /// <summary>
        /// -1 means no fixed size because the layout element is off, which is the case for split
        /// nodes.
        /// </summary>
        public float PreferredWidth => !layoutElement.enabled ? -1f : layoutElement.preferredWidth;
        public float PreferredHeight => !layoutElement.enabled ? -1f : layoutElement.preferredHeight;

        private static ILayoutLogger treeLogger;
        private HorizontalOrVerticalLayoutGroup layoutGroup;

        public static void SetLogger(ILayoutLogger logger) {
            treeLogger=logger;
        }

        #region  Api

        public int GetVisibleChildrenCount() {
            int val=0;
            foreach(var child in Children) {
                if(child.Visible) {
                    val++;
                }
            }
            return val;
        }

        public float GetSpaceAlongLayout(NodeLayout layout,bool checkVisibility=true) {
            return GetEstimateSize(checkVisibility).GetValueAlongLayout(layout);
        }

        public float GetResourceAlongLayout(NodeLayout layout,bool skipInvisibleChildren=true) {
            float resource=0f;
            if(layout==NodeLayout.Horizontal) {
                resource=GetWidthResource(skipInvisibleChildren);
            } else if(layout==NodeLayout.Vertical) {
                resource=GetHeightResource(skipInvisibleChildren);
            }
            return resource;
        }

        /// Asking how much width can this node rip from its parent is tricky.
        /// If this node is visible, it's PreferredWidth is the parent's size.
        /// Now let's ask its children, if they're laid out horizontally, they
        /// count their width resources, sum everything, and if it's greater than
        /// our size, they're telling that they can expand us. But, if our own
        /// Layout is Horizontal, we can collapse to our minimum size, making them
        /// bigger.
        public float GetWidthResource(bool skipInvisibleChildren=true) {
            if(Children.Count>0) {
                // A horizontal split sums what its children can give up. A vertical one can only
                // give up what its tightest child can, so it starts at MaxValue and takes the
                // minimum.
                float val=Layout==NodeLayout.Horizontal?0f:float.MaxValue;
                foreach(var child in Children) {
                    if(!skipInvisibleChildren||child.Visible) {
                        var childRes=child.GetWidthResource(skipInvisibleChildren);
                        if(Layout==NodeLayout.Horizontal) {
                            val+=childRes;
                        } else if(Layout==NodeLayout.Vertical) {
                            if(childRes<val) {
                                val=childRes;
                            }
                        }
                    }
                }
                return val;
            } else {
                // A leaf can shrink down to CollapsedSize. With CollapsedSize 20 and a width of
                // 300, it yields 280.
                if(Visible&&PreferredWidth>=WindowsSpawner.CollapsedSize) {
                    return PreferredWidth-WindowsSpawner.CollapsedSize;
                }
                return 0f;
            }
        }

        /// Sum our heights if we're vertically laid out, or get minimum
        /// height if we're horizontally laid out.
        public float GetHeightResource(bool skipInvisibleChildren=true) {
            if(Children.Count>0) {
                // This mirrors GetWidthResource with the axes swapped.
                float val=Layout==NodeLayout.Vertical?0f:float.MaxValue;
                foreach(var child in Children) {
                    if(!skipInvisibleChildren||child.Visible) {
                        var childRes=child.GetHeightResource(skipInvisibleChildren);
                        if(Layout==NodeLayout.Vertical) {
                            val+=childRes;
                        } else if(Layout==NodeLayout.Horizontal) {
                            if(childRes<val) {
                                val=childRes;
                            }
                        }
                    }
                }
                return val;
            } else {
                if(Visible&&PreferredHeight>=WindowsSpawner.CollapsedSize) {
                    return PreferredHeight-WindowsSpawner.CollapsedSize;
                }
                return 0f;
            }
        }

        public Vector2 GetEstimateSize(bool checkVisibility=true) {
            float width=0f,height=0f;
            if(checkVisibility&&!Visible) {
                return Vector2.zero;
            }
            // A fixed preferred size wins. Otherwise the size is built from the children along the
            // split axis.
            if(PreferredWidth>0f&&PreferredHeight>0f) {
                return new Vector2(PreferredWidth,PreferredHeight);
            }
            if(Layout==NodeLayout.Horizontal) {
                foreach(var child in Children) {
                    var size=child.GetEstimateSize(checkVisibility);
                    // Along the split axis sizes are summed, and across it the largest child sets
                    // the size. Hidden children add zero when visibility is checked.
                    width+=size.x;
                    if(height<size.y) {
                        height=size.y;
                    }
                }
                return new Vector2(width,height);
            } else if(Layout==NodeLayout.Vertical) {
                foreach(var child in Children) {
                    var size=child.GetEstimateSize(checkVisibility);
                    height+=size.y;
                    if(width<size.x) {
                        width=size.x;
                    }
                }
                return new Vector2(width,height);
            }
            return Vector2.zero;
        }

        public Vector2 GetEstimatePosition() {
            float x=0f,y=0f;
            WindowsNode childWithPosition=this,parent=Parent;
            // This walks up, adding the sizes of visible siblings before each ancestor. The walk
            // stops at the root or at the first parent with one child, so offsets above that
            // parent are not counted.
            while(parent!=null&&parent.Children.Count>1) {
                foreach(var it in parent.Children) {
                    if(it.Visible) {
                        if(it==childWithPosition) {
                            break;
                        }
                        var size=it.GetEstimateSize();
                        if(parent.Layout==NodeLayout.Horizontal) {
                            x+=size.x;
                        } else if(parent.Layout==NodeLayout.Vertical) {
                            y+=size.y;
                        }
                    }
                }
                childWithPosition=parent;
                parent=childWithPosition.Parent;
            }
            return new Vector2(x,y);
        }

        public bool SetWidthIfNoLayout(float width) {
            // Split nodes size from their children, so this sets nothing and returns false.
            bool val=Layout==NodeLayout.None;
            if(val) {
                layoutElement.preferredWidth=width;
            }
            return val;
        }

        public bool SetHeightIfNoLayout(float height) {
            bool val=Layout==NodeLayout.None;
            if(val) {
                layoutElement.preferredHeight=height;
            }
            return val;
        }

        #endregion

        #region  Private api - do operations on rects

        // All node's rect changes starts here, there are several
        // operations are possible:
        // - Set layout (assign node's layout element)
        // - Assign parent (may assign to other node or root)
        // - Set visible (on and off node's game object)
        // - Set window (assign window to this node)
        // - Set as border.

        /// Changes parent and inserts itself into parent's children to own
        /// place. This is the main operation for correct hierarchy structure
        /// and is only done through API. Sibling index is defined by index
        /// argument.
        public void SetParent(WindowsNode newParent,int index=-1) {
            // The node leaves its old parent's child list before joining the new one, so it is
            // never listed twice.
            TryClearOldParent();
            if(newParent!=null) {
                Parent=newParent;
                rt.SetParent(newParent.rt,false);
                // An index out of range appends the node.
                if(index<0||index>newParent.Children.Count) {
                    newParent.Children.Add(this);
                } else {
                    newParent.Children.Insert(index,this);
                }
                // The transform order is synced to the list, so the layout group draws children in
                // tree order.
                newParent.RefreshChildrenOrder();
            }
        }

        /// This is the way to guarantee that this node may only contain a pure border.
        public void SetAsBorder(NodeBorderView view) {
            layoutElement.enabled=true;
            BorderView=view;
            BorderView.transform.SetParent(rt,false);
            // A border between side-by-side nodes is vertical. Parent must be set before this
            // call.
            BorderView.IsVertical=Parent.Layout==NodeLayout.Horizontal;
            treeLogger?.TrackNodeContentChanged(this);
        }

        public void SetLayout(NodeLayout layout) {
            if(layoutGroup!=null) {
                // DestroyImmediate is used because Unity allows only one layout group per
                // GameObject, so the old group must be gone before the new one is added.
                DestroyImmediate(layoutGroup);
                layoutGroup=null;
            }
            // Splits size themselves through their group. Only leaves keep the layout element on
            // and report a fixed size.
            layoutElement.enabled=false;
            if(layout==NodeLayout.Vertical) {
                layoutGroup=rt.gameObject.AddComponent<VerticalLayoutGroup>();
            } else if(layout==NodeLayout.Horizontal) {
                layoutGroup=rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            } else {
                layoutElement.enabled=true;
            }
            if(layoutGroup!=null) {
                layoutGroup.childControlWidth=true;
                layoutGroup.childControlHeight=true;
                layoutGroup.childForceExpandHeight=false;
                layoutGroup.childForceExpandWidth=false;
            }
            Layout=layout;
            treeLogger?.TrackNodeContentChanged(this);
        }

        /// Shows or hides the node's gameobject.
        public void SetVisible(bool visible) {
            Visible=visible;
            rt.gameObject.SetActive(visible);
        }

        public void SetWindow(IPanel3D_UI newWindow) {
            if(Window!=null) {
                if(newWindow==null) {
                    // On clear, the old window's back-reference is cut.
                    Window.Node=null;
                } else {
                    Debug.LogError("Should not assign window when there is one");
                    Window=null;
                }
            }
            Window=newWindow;
            if(Window!=null) {
                Window.RectTransform.SetParent(rt,false);
                // The window goes first so later siblings, such as a border view, draw over it.
                Window.RectTransform.SetAsFirstSibling();
                Window.HandleNodeSizeChanged(GetEstimateSize());
            }
            treeLogger?.TrackNodeContentChanged(this);
        }

        private void RefreshChildrenOrder() {
            if(Children.Count>0) {
                // The last child is skipped. It already ends up last once the others are placed.
                for(int i=0;i<Children.Count-1;i++) {
                    Children[i].rt.SetSiblingIndex(i);
                }
            }
        }

        private void TryClearOldParent() {
            if(Parent!=null) {
                Parent.Children.Remove(this);
                Parent=null;
            }
        }
        #endregion
    }
}
