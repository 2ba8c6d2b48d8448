/*
 * Supplies per-column width limits for HeaderPresenter. Name starts at 200 and may range from 100
 * to 400, DeletedAt and CreatedAt start at 160, and every other type starts at 100 with a minimum
 * of 50.
 */
using UnityEngine;

namespace ClashDetection.ArchivedTestsScreen
{
    public class HeadersBuilderHelper : MonoBehaviour
    {
        public static float GetWidth(HeaderPresenter.eHeaderType type)
        {
            switch (type)
            {
                case HeaderPresenter.eHeaderType.Name: return 200f;
                case HeaderPresenter.eHeaderType.DeletedAt: return 160f;
                case HeaderPresenter.eHeaderType.CreatedAt: return 160f;
                default: return 100f;
            }
        }

        public static float GetMinWidth(HeaderPresenter.eHeaderType type)
        {
            if(type == HeaderPresenter.eHeaderType.Name)
                return 100;
            
            return 50f;
        }

        public static float GetMaxWidth(HeaderPresenter.eHeaderType type)
        {
            if(type == HeaderPresenter.eHeaderType.Name)
                return 400;
            
            // HeaderPresenter.SetWidth reads zero as no maximum.
            return 0;
        }
    }
}
