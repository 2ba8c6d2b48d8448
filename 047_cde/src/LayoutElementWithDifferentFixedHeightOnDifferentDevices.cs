/*
 * A LayoutElement whose min and preferred heights are set from one of two serialized values by
 * SetTargetDevice. ignoreLayout stays false, so the element always takes part in layout.
 */
using UnityEngine;
using UnityEngine.UI;

public class LayoutElementWithDifferentFixedHeightOnDifferentDevices : LayoutElement
{
    [SerializeField]
    private float m_DesktopHeight = default;

    [SerializeField]
    private float m_TabletHeight = default;

    [SerializeField]
    private bool m_isDesktop = default;

    public override bool ignoreLayout => false;

    public void SetTargetDevice(bool isDesktop)
    {
        m_isDesktop = isDesktop;

        var fixedHeight = m_isDesktop ? m_DesktopHeight : m_TabletHeight;
        minHeight = fixedHeight;
        preferredHeight = fixedHeight;
    }
}
