/*
 * WCF endpoint that forwards named operations to OP.DoOperation unless the license key has
 * expired; in that case it posts a KeyNearOverdue event instead. Every exception is logged and
 * swallowed, so a caller never sees a failure.
 */
using System;
using System.ServiceModel;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Key;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Torrozo.TritonC.Common.Interface;

namespace Torrozo.TritonC.RT.WCF
{
    /// <summary>
    /// A single shared instance serves all clients with concurrent calls; it keeps no state of its
    /// own.
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.Single,
      ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class InvokeService : IInvokeService
    {
        public void DoOperation(string operationName, params object[] args)
        {
            try
            {
                if (Singleton<KeyManager>.Instance.IsExpired)
                {
                    EV.PostMessage("System", EventEnum.KeyNearOverdue, "Software is expired. Can not do the operation");
                }
                else
                {
                    OP.DoOperation(operationName, args);
                }
            }
            catch (Exception ex)
            {
                LOG.Error(String.Format("调用{0}，碰到未处理的WCF操作异常", operationName), ex);
            }
        }
    }

}
