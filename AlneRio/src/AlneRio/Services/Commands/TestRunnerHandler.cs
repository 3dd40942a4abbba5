/*
 * Builds a TestRunnerTarget from a configuration section's optional testRunner and runLastTargets
 * attributes.
 */
using System;
using System.Xml;
using System.Configuration;

namespace AlneRio.Services.Commands
{
    public class TestRunnerHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlElement elem = (XmlElement)section;

            string testRunner = null;
            // A missing testRunner attribute leaves the name null, which
            // TestRunnerTarget.Available treats as always available.
            XmlAttribute testRunnerAttribute = elem.Attributes["testRunner"];
            if (testRunnerAttribute != null) testRunner = testRunnerAttribute.Value;

            bool runLastTargets = false;
            string runLastTargetsValue = elem.GetAttribute("runLastTargets");
            // An absent or empty value means false; any text Boolean.Parse rejects throws a
            // FormatException.
            if (runLastTargetsValue != null && runLastTargetsValue.Length > 0) runLastTargets = Boolean.Parse(runLastTargetsValue);

            return new TestRunnerTarget(testRunner, runLastTargets);
        }
    }
}
