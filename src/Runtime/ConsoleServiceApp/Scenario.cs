/*
 * Keeps one shared list of the scenario elements assigned to a fixed agent id, plus the elements
 * that dropped out on the latest load. LoadScenario replaces the list with what ArasHelper
 * returns, and readers receive copies of both lists.
 */
using ArasES_Helpers;
using ArasES_Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CyveRel
{
    //singleton
    public sealed class Scenario
    {
        public const string AgentId = "0799750BC57E4626BF3889922F947984";
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode creates the single instance once, even when several
        /// threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<Scenario> lazy = new Lazy<Scenario>(() => new Scenario());

        private List<ScenarioElement> _scenarioElements = null;
        private List<ScenarioElement> _scenarioElementsToRemove = null;

        public static Scenario Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private Scenario()
        {
            _scenarioElements = new List<ScenarioElement>();
            _scenarioElementsToRemove = new List<ScenarioElement>();
        }

        public List<ScenarioElement> scenarioElements
        {
            get
            {
                // Returns a copy, so callers can iterate or change their copy while LoadScenario
                // swaps the underlying list.
                return new List<ScenarioElement>(_scenarioElements);
            }
        }

        public List<ScenarioElement> scenarioElementsToRemove
        {
            get
            {
                return new List<ScenarioElement>(_scenarioElementsToRemove);
            }
        }

        public ScenarioElement GetScenarioElementById(string id)
        {
            return _scenarioElements.Find(s => string.Equals(s.Id, id));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void LoadScenario(ArasHelper arasHelper)
        {
            // The removal list only describes the latest load, so it is emptied before being
            // rebuilt.
            _scenarioElementsToRemove.Clear();

            List<ScenarioElement> lstScenarioElementsToRemove = new List<ScenarioElement>(_scenarioElements);

            _scenarioElements = new List<ScenarioElement>(arasHelper.GetAgentScenarios(AgentId));
            // Old elements whose Id also appears in the new list are dropped from the removal
            // list. Example: old {A,B} and new {B,C} leave {A}.
            lstScenarioElementsToRemove.RemoveAll(x => scenarioElements.Find(y => string.Equals(y.Id, x.Id)) != null);
            _scenarioElementsToRemove.AddRange(lstScenarioElementsToRemove);
        }
    }
}
