/*
 * Edit-mode tool that gives each object a weight of 2 plus its component count plus the weights of
 * all its descendants. It logs an indented tree of the heaviest or shallowest objects.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GetHierarchy : MonoBehaviour
{
    [SerializeField]
    bool run;
    
    [SerializeField]
    int therhold = 300;

    [SerializeField]
    int targetLayer = 1;

    // Update is called once per frame
    void Update()
    {
        if( !run )
        {
            return;
        }

        run = false;

        var log = "";
        var childCount = 1;

        CountChildrenAndComponents( childCount, transform, ref log );
        Debug.LogError( log );
    }


    int CountChildrenAndComponents( int offset, Transform t, ref string log )
    {
        // Each object counts a base of 2 on top of its components. A leaf with Transform and one
        // script therefore scores 4.
        int result = 2;

        result += t.GetComponents< Component >().Length;

        foreach( Transform child in t.transform )
        {
            var childResult = CountChildrenAndComponents( offset + 1, child, ref log );
            result += childResult;
        }

        // && binds before ||. A nonzero targetLayer prints nodes whose depth is at most
        // targetLayer; the root is depth 1, so the default prints only the root. A targetLayer of
        // 0 prints only nodes whose total exceeds therhold. Nodes are appended after their
        // children, so children are listed above their parent.
        if( targetLayer != 0 && offset <= targetLayer || targetLayer == 0 && result > therhold )
        {
            for( int k = 0; k < offset; ++k )
            {
                log += "  ";
            }

            log += string.Format( "{0,5}   {1}", result, t.name );
            log += "\n";
        }

        return result;
    }
}
