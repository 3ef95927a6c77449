using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace My
{
    /// <summary>
    /// Holds control instances in memory under a GUID whose string is kept in view state, so a
    /// postback can find the instance registered by an earlier request, until RemoveVariables.
    /// Requests of several threads share one manager.
    /// </summary>
    public class AspStaticVariablesManager<T> where T : Control
    {
        private string mViewStateParameterName;
        private System.Collections.Concurrent.ConcurrentDictionary<Guid, T> mStaticVariables = new System.Collections.Concurrent.ConcurrentDictionary<Guid, T>();

        public void SetVariables(StateBag viewState, T thisControl)
        {
            // The key is this manager's closed generic type name, giving one view state slot per T
            // on a page.
            mViewStateParameterName = GetType().FullName;
            var variablesGuid = Guid.NewGuid();
            string variablesGuidString = variablesGuid.ToString("N");
            // Stored in "N" format: 32 hex digits, no dashes.
            viewState[mViewStateParameterName] = variablesGuidString;
            mStaticVariables[variablesGuid] = thisControl;
        }

        /// <summary>
        /// Forgets the instance registered for this view state, once its form is done.
        /// </summary>
        public void RemoveVariables(StateBag viewState)
        {
            mStaticVariables.TryRemove(GetVariablesGuid(viewState).TryParse<Guid>() ?? Guid.Empty, out _);
        }

        public T GetVariables(StateBag viewState)
        {
            return GetVariables(GetVariablesGuid(viewState));
        }

        public T GetVariables(string variablesGuidString)
        {
            // A string that does not parse maps to Guid.Empty, which matches no entry and yields
            // null.
            return GetVariables(variablesGuidString.TryParse<Guid>() ?? Guid.Empty);
        }

        public T GetVariables(Guid variablesGuid)
        {
            return !mStaticVariables.TryGetValue(variablesGuid, out T variables) ? null : variables;
        }

        public string GetVariablesGuid(StateBag viewState)
        {
            // Null when SetVariables was never called for this view state.
            if (!viewState.Keys.Cast<object>().Contains(mViewStateParameterName))
                return null;
            return Shared.ToString(viewState[mViewStateParameterName]);
        }
    }
}
