/*
 * Holds one clash test's identity, the set names parsed from its name, its result count and its
 * tolerance, plus empty clash and group lists for callers to fill.
 */
using System;
using System.Collections.Generic;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Clash;
using Services.Common.Services;
using DorviLin = Services.Common.Services.Plugin;

namespace Evvirel
{
    public class ClashTest
    {
        public string m_guid;
        public string m_testName;
        public string m_setA;
        public string m_setB;
        public int m_clashesCount;
        public double m_tolerance;

        public ClashTest(Autodesk.Navisworks.Api.Clash.ClashTest test, InwOclClashTest clTest)
        {
            m_guid = test.Guid.ToString();
            m_test = test;
            m_clTest = clTest;
            m_testName = clTest.name;

            // Names of the form "A vs B" are split at the first " vs ": "Walls vs Pipes" gives
            // m_setA "Walls" and m_setB "Pipes", while "Walls vs Walls" sets only m_setA. A name
            // that lacks " vs ", or starts with it, leaves both null.
            if (!string.IsNullOrEmpty(m_testName))
            {
                int ind = m_testName.IndexOf(" vs ");
                if (ind > 0)
                {
                    string vs = " vs ";

                    int vs_len = vs.Length;

                    string A = m_testName.Substring(0, ind);
                    string B = m_testName.Substring(ind + vs_len);

                    m_setA = A;
                    if (!String.Equals(A, B))
                        m_setB = B;
                }
            }

            // Count of the COM test's results, taken at construction. Nothing in this class
            // updates it as m_clashes is filled.
            m_clashesCount = clTest.results().Count;
            m_clashes = new List<ClashIT>();
            m_groups = new List<ClashGroup>();
            m_tolerance = clTest.Tolerance;
        }

        public Autodesk.Navisworks.Api.Clash.ClashTest m_test;
        public InwOclClashTest m_clTest;

        public List<ClashIT> m_clashes;
        public List<ClashGroup> m_groups;
    }
}
