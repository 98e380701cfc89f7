/*
 * Attribute classes that carry only data: an optional name, a list of tags, or nothing at all for
 * the four setup and teardown markers. They have no behaviour of their own. The constructors that
 * take arguments chain to the parameterless ones, which set the defaults first.
 */
using System;

namespace Minenex.Tools.DataStructures.Attributes
{
    public class STestSuite : Attribute
    {
        public string Name;

        public STestSuite()
        {
            Name = null;
        }

        public STestSuite(string sName) : this()
        {
            Name = sName;
        }
    }

    public class STestCase : Attribute
    {
        public string Name;

        public STestCase()
        {
            Name = null;
        }

        public STestCase(string sName) : this()
        {
            Name = sName;
        }
    }

    public class STestTag : Attribute
    {
        public string[] Tags;

        public STestTag()
        {
            Tags = new string[0];
        }

        public STestTag(params string[] pTags) : this()
        {
            // An explicit null argument makes pTags null. The guard keeps the empty array set by
            // the chained constructor, so Tags is not null after construction.
            if (pTags != null) Tags = pTags;
        }
    }

    public class STestSuiteSetup : Attribute
    {
        public STestSuiteSetup()
        {
        }
    }

    public class STestSuiteTearDown : Attribute
    {
        public STestSuiteTearDown()
        {
        }
    }

    public class STestCaseSetup : Attribute
    {
        public STestCaseSetup()
        {
        }
    }

    public class STestCaseTearDown : Attribute
    {
        public STestCaseTearDown()
        {
        }
    }
}
