/*
 * Scene references that AnySheetPresenter reads through its forwarding properties; it holds no
 * logic.
 */
using UnityEngine;

public class AnySheetPresenterUI : MonoBehaviour
{
    public GameObject sheetContainer;
    public LegacySheetView5 legacyView;
    public PDVFSheetView5 pdvfView;
    public GameObject loadingContainer;
    public LoadingAndErrorsUIBase LoadingHandler;
}
