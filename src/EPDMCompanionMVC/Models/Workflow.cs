/*
 * Provides workflow id and name pairs for a vault. They are loaded from the vault's workflow
 * manager and cached in EPDMApplicationCache under a per-vault-name key for ten minutes.
 * GetWorkflow goes through Workflows, which checks the cache, then locks and rechecks before
 * loading, so concurrent misses for one vault load only once.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Caching;
using EPDMCompanionMVC.Utilities; //PDM
using System;
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    public class Workflow
    {
        public int Id; // same as WorkFlow.ID
        public string Name; //name

        private const string CACHE_KEY = "_workflownames";
        /// <summary>
        /// Expiry is absolute, ten minutes after the list is stored, not extended by reads.
        /// </summary>
        private static TimeSpan CACHE_OFFSET = new TimeSpan(0, 10, 0);
        /// <summary>
        /// One lock is shared by all vaults, so loading one vault's list blocks loads for other
        /// vaults.
        /// </summary>
        private static Object workflowLock = new Object();


        public static Workflow GetWorkflow(PDM pdm, int Id)
        {
            var result = Workflows(pdm);
            if (result != null)
            {
                return result.Find(wf => wf.Id == Id);
            }
            return null;
        }

        private static List<Workflow> Workflows(PDM pdm)
        {
            var key = CacheKey(pdm);
            List<Workflow> result = GetCachedWorkflows(key);

            if (result == null)
            {
                lock (workflowLock)
                {
                    // The second lookup inside the lock picks up a list that another thread cached
                    // while this one was waiting.
                    result = GetCachedWorkflows(key);
                    if (result == null)
                    {
                        result = LoadWorkflows(pdm);
                        CacheWorkflows(key, result);
                    }
                }
            }
            return result;
        }

        private static string CacheKey(PDM pdm)
        {
            // Example: a vault named Main gives the key "Main_workflownames".
            return pdm.Vault.Name + CACHE_KEY;
        }

        private static List<Workflow> GetCachedWorkflows(string key)
        {
            object value = EPDMApplicationCache.GetValue(key);
            if (value != null)
            {
                return (List<Workflow>)value;
            }
            return null;
        }

        private static void CacheWorkflows(string key, List<Workflow> workflows)
        {
            var now = DateTime.Now;
            DateTime expiryTime = now.Add(CACHE_OFFSET);
            EPDMApplicationCache.SetValue(key, workflows, new DateTimeOffset(expiryTime), null);
        }

        private static List<Workflow> LoadWorkflows(PDM pdm)
        {
            IEdmWorkflowMgr6 mgr = pdm.Vault as IEdmWorkflowMgr6;
            IEdmPos5 pos = mgr.GetFirstWorkflowPosition();
            var result = new List<Workflow>();
            // GetNextWorkflow advances pos, and the loop ends once the position is null. A vault
            // with no workflows yields an empty list, and that empty list is cached too.
            while (!(pos.IsNull))
            {
                IEdmWorkflow6 workflow = mgr.GetNextWorkflow(pos);

                result.Add(new Workflow()
                {
                    Id = workflow.ID,
                    Name = workflow.Name,
                });
            }
            return result;
        }
    }
}
