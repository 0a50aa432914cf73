/*
 * Activates every subscription in the work queue for the subscription being saved, copying its
 * SubscribeType and RegisterDate into each entry before saving it. Registered for active All
 * subscriptions with Order 100.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Data;
using EPiServer.ServiceLocation;
using EPiServer.Core;
using System.Collections.Generic;
namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(ISynchronizeWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    [ServiceConfiguration(typeof(ActiveAllLanguagesWorker), Lifecycle = ServiceInstanceScope.HttpContext)]
    internal class ActiveAllLanguagesWorker : ISynchronizeWorker
    {
        /// <summary>
        /// Runs on a thread-pool task and mutates the queue entries in place. Each entry is saved
        /// through the caller's saveMethod as soon as it is changed.
        /// </summary>
        public Task DoWork(SubscribeMap currentWork, IEnumerable<SubscribeMap> workQueue, Func<SubscribeMap, Guid> saveMethod)
        {
            return Task.Run(delegate {
                foreach (var subscribeMap in workQueue)
                {
                    subscribeMap.SubscribeType = currentWork.SubscribeType;
                    subscribeMap.IsActive = true;
                    subscribeMap.RegisterDate = currentWork.RegisterDate;
                    saveMethod(subscribeMap);
                }
            });
        }
        public int Order { get { return 100; } }
    }}
