/*
 * One crawler row of an agent's scenario. ArasHelper.GetAgentScenarios fills it, putting empty
 * strings and zeros where properties are missing.
 */
namespace ArasES_Models
{
    // One crawler of the agent's scenario.
    public class ScenarioElement
    {
        public string Id { get; set; }
        public string sCurrentAction { get; set; }
        public string sNextAction { get; set; }
        public bool bIsIterationFinished { get; set; }
        public int iPeriod { get; set; }
        public int iPaging { get; set; }
        public int iThreads { get; set; }
        public string sAssemblyName { get; set; }
        public string sRuntimeName { get; set; }
        public string sParameters { get; set; }

        public bool HasNextAction(string sAction)
        {
            // Ordinal, case-sensitive comparison; null equals only null.
            return string.Equals(sNextAction, sAction);
        }

        public bool HasCurrentAction(string sAction)
        {
            // Same ordinal comparison, applied to the current action.
            return string.Equals(sCurrentAction, sAction);
        }

        public static bool isScenarioElementValid(ScenarioElement scenarioElement)
        {
            // Valid means non-null with a non-empty id, assembly name and runtime name. Period,
            // paging and threads are not checked, so zeros pass.
            return scenarioElement != null &&
                   !string.IsNullOrEmpty(scenarioElement.Id) &&
                   !string.IsNullOrEmpty(scenarioElement.sAssemblyName) &&
                   !string.IsNullOrEmpty(scenarioElement.sRuntimeName);
        }
    }
}
