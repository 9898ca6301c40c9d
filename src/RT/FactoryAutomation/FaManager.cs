/*
 * Connects the factory-automation (GEM) host to the equipment runtime. Initialize loads the GEM
 * model from the config directory, registers the FACommand operation and publishes the host's
 * communication, control and spooling state as data items. The other public methods answer host
 * requests in three ways: they read status through DATA.Poll, they post messages to the
 * process-module entity, or they start lid operations through OP. RunRecipe must succeed before
 * Start. RunRecipe loads and validates a recipe and stores it in _ppSelectInfo, and Start refuses
 * to run while that selection holds no content.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Common.Util;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Torrozo.RT.Properties;
using Torrozo.TritonC.Common;
using Torrozo.TritonC.RT.Module;

namespace Torrozo.RT.FactoryAutomation
{   
    class FaManager : FaHost, IHostCallback
    {
        /// <summary>
        /// The recipe selection shared between RunRecipe, which fills it, and Start, which posts it
        /// to the process module.
        /// </summary>
        private PPSelectInfo _ppSelectInfo = new PPSelectInfo();

        #region FaInterface

        public void Initialize()
        {
            //先初始化FA，然后再订阅数据
            Initialize(this, PathManager.GetCfgDir() + "GemModel.xml");

            //设定执行事务
            OP.Subscribe("FACommand", InvokeFaCommand);

            // Each subscription registers a lambda, so every poll reads the inherited property's
            // current value rather than a copy taken at startup.
            DATA.Subscribe("System.CommunicationStatus", () => FaCommunicationState);
            DATA.Subscribe("System.ControlStatus", () => FaControlState);
            DATA.Subscribe("System.ControlSubStatus", () => FaControlSubState);
            DATA.Subscribe("System.SpoolingState", () => SpoolingState);
            DATA.Subscribe("System.SpoolingActual", () => SpoolingActual);
            DATA.Subscribe("System.SpoolingTotal", () => SpoolingTotal);
            DATA.Subscribe("System.SpoolingFullTime", () => SpoolingFullTime);
            DATA.Subscribe("System.SpoolingStartTime", () => SpoolingStartTime);
            DATA.Subscribe("System.IsSpoolingEnable", () => IsSpoolingEnable);
        }

        /// <summary>
        /// Only the first argument is used: it is converted with ToString and passed to the base
        /// Invoke. The method reports success whatever Invoke does.
        /// </summary>
        private bool InvokeFaCommand(string operation, object[] args)
        {
            Invoke(args[0].ToString());
            return true;
        }

        /// <summary>
        /// The name LidOpenState is translated. It reads Device.System.Lid and returns that
        /// object's Status as text.
        /// </summary>
        public string GetSvidValue(string svName)
        {
            if (svName == "LidOpenState")
            {
                //由于TC的LID值定义和FA不一样，这里需要
                object val = DATA.Poll("Device.System.Lid");
                if (val != null)
                {
                    return (val as AITLidData).Status.ToString();
                }
            }

            // Reached by every other name, and by LidOpenState when the lid poll returns null; in
            // that case "LidOpenState" itself is polled. An unknown item gives "".
            var res = DATA.Poll(svName);
            if (res != null)
                return res.ToString();
            return "";
        }

        /// <summary>
        /// Only RecipeList is served; any other name returns an empty list. If the polled value is
        /// not a List&lt;string&gt;, the as-cast makes the result null rather than empty.
        /// </summary>
        public List<string> GetListSvidValue(string svName)
        {
            var rt = new List<string>();
            if (svName == "RecipeList")
            {
               
                rt = DATA.Poll(svName) as List<string>;
            }
            return rt;
        }

        /// <summary>
        /// A true result only means the ACT message, carrying recipe name, content, lot and job,
        /// was posted. Whether the process module starts is decided later by the module itself.
        /// </summary>
        public bool Start(out string reason)
        {
            if (String.IsNullOrEmpty(_ppSelectInfo.RecipeContent))
            {
                reason = "not select recipe";
                return false;
            }

            reason = "";

            Singleton<PMEntity>.Instance.PostMsg(PMMessageEnum.ACT, _ppSelectInfo.RecipeName, _ppSelectInfo.RecipeContent, _ppSelectInfo.LotId, _ppSelectInfo.JobId);
            return true;
        }

        /// <summary>
        /// 暂停工艺任务（这是有状态的调度，暂停需要暂停状态机的运行，可以理解为是运行中Run过程的一个动作，这种状态的调度指令我们称之为动作型调度 指令，譬如我们有氧化动作或暂停动作）
        /// </summary>
        /// <returns></returns>
        public bool Pause(out string reason)
        {
            // Pause, Resume and Stop each post one message and return at once with an empty
            // reason, so their result never reflects the module's response.
            reason = "";
            Singleton<PMEntity>.Instance.PostMsg(PMMessageEnum.Paused);
            return true;
        }

        /// <summary>
        /// 恢复工艺任务（Stage 层面）
        /// </summary>
        /// <returns></returns>
        public bool Resume(out string reason)
        {
            reason = "";
            Singleton<PMEntity>.Instance.PostMsg(PMMessageEnum.Resumed);
            return true;
        }

        /// <summary>
        /// 取消工艺任务 (Stage 层面，Disable 状态中无法使用，目前没有Stage Cancel命令)
        /// </summary>
        /// <returns></returns>
        public bool Stop(out string reason)
        {
            reason = "";
            Singleton<PMEntity>.Instance.PostMsg(PMMessageEnum.Stopped);
            return true;
        }


        /// <summary>
        /// Issues the OpenLid device operation and returns true without checking its outcome;
        /// CloseDoor mirrors this with CloseLid.
        /// </summary>
        public bool OpenDoor(out string reason)
        {
            OP.DoOperation("DeviceOperation", "Lid", "OpenLid");
            reason = String.Empty;
            return true;
        }

        public bool CloseDoor(out string reason)
        {
            OP.DoOperation("DeviceOperation", "Lid", "CloseLid");
            reason = String.Empty;
            return true;
        }


        public bool RunRecipe(string lotId, string jobId, string recipeName, out string reason)
        {
            // Clearing first means a failed load or check leaves no earlier selection behind, so a
            // later Start fails with "not select recipe".
            _ppSelectInfo.Clear();

            // A null or empty result from the recipe manager is rejected before any content check.
            string content = Singleton<RecipeFileManager>.Instance.LoadRecipe("System", recipeName, true);
            if (String.IsNullOrEmpty(content))
            {
                reason = "Recipe file " + recipeName + " not valid";
                return false;
            }

            List<string> missValues;
            if (Singleton<RecipeFileManager>.Instance.CheckRecipe("System", content, out missValues) == false)
            {
                EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultError, ModuleName.PM.ToString(), string.Format(Resources.RTEntity_Invoke_RecipeFileContentNotValid0, recipeName));
                // Missing items are joined with no separator; for example, missValues
                // ["Temp","Time"] gives the reason "Recipe file X not valid, TempTime".
                string allMissValues="";
                foreach(string s in missValues)
                    allMissValues +=s;
                reason = "Recipe file " + recipeName + " not valid, "+ allMissValues;
                return false;
            }
            
            // The selection is filled only after both checks pass, so it never holds a recipe that
            // failed validation.
            _ppSelectInfo.RecipeContent = content;
            _ppSelectInfo.LotId = lotId;
            _ppSelectInfo.JobId = jobId; 
            _ppSelectInfo.RecipeName = recipeName;

            // 设定当前程序名
            _gem.SetCurrentSelectedProgram(recipeName);

            reason = "";
            return true;
        }

        /// <summary>
        /// TransferStart and TransferStop accept every request and do nothing.
        /// </summary>
        public bool TransferStart(string type, out string reason)
        {
            reason = String.Empty;
            return true;
        }

        public bool TransferStop(string type, string result, out string reason)
        {
            reason = String.Empty;
            return true;
        }
        #endregion
    }
}
