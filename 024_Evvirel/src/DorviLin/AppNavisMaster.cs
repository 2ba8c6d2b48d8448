/*
 * Serves clash requests from a connected app. rpcRequestClashes claims the active-RPC slot, then
 * deserializes the request on the Navisworks dispatcher and, by its code, runs a clash get or
 * update operation. A result with more than 512 markers is streamed back to the requester in
 * chunks through rpcAnswerClashes requests, and a final answer then carries the clash tests.
 * Answers produced by the dispatched work pass through a wrapper that clears the active-RPC flag
 * before replying.
 */
using Autodesk.Navisworks.Api;
using NwCom = Autodesk.Navisworks.Api.Interop.ComApi;
using NwCT = Autodesk.Navisworks.Api.ComApi;
using Evvirel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace DorviLin
{
    // Отвечает за получение данных от ПО на входе, отправку на обработку в потоке Navis и получает данные для отправки на выходе.
    // По сути не создает данных, а служит связкой между пользовательским функционалом и сервисом
    public class AppNavisMaster : AppCadMasterClient
    {
        
        /// <summary>
        /// Sends at most 512 markers per rpcAnswerClashes request, starting the next request only
        /// from the previous one's Ok callback, so chunks go out strictly in order; for example,
        /// 1100 markers become chunks of 512, 512 and 76, followed by the final answer.
        /// </summary>
        void doAnswerClashes(AppCommon from, Action<byte[]> answer, vim.SMarkerApi res) 
        {
            var count = res.markers.Count;
            var cur = 0;
            // The delegate is declared before it is assigned so that the lambda can call itself
            // for the next chunk.
            Action post = null;   
            post = new Action(() => {
                var res1 = new vim.SMarkerApi { code = res.code, result = 0 };
                if (cur < count)
                {
                    res1.markers = new List<vim.SMarker>();
                    for (int i = 0; i < 512 && cur < count; i++)
                        res1.markers.Add(res.markers[cur++]);

                    from.rpc.request("rpcAnswerClashes", vim.SMarkerApi.SerializeToBytes(res1), (RPC.Result rpcRes, byte[] data) =>
                    {
                        // On any non-Ok result the chain stops and answer is called with null, so the
                        // RPC is released.
                        if (rpcRes != RPC.Result.Ok)
                        {
                            answer(null);
                            return;
                        }
                        post();
                    });
                    return;
                }
                // This point is reached once cur equals count; markers is not assigned, so the
                // final message holds only code, result 0 and clash_tests.
                res1.clash_tests = res.clash_tests;
                answer(vim.SMarkerApi.SerializeToBytes(res1));
            }); 
            post();
        }
        
        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // If another RPC is already active, the request is refused at once with a null answer.
            bool succeded = setRpcActive();
            if (!succeded)
            {
                answer(null);
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };

            // The work is queued on the Navisworks dispatcher, so this method returns before any
            // answer is sent.
            NavisToEvvirel.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate ()
            {
                // If the instance is gone when the queued work runs, it returns without calling
                // answer.
                if (NavisToEvvirel.Instance == null)
                    return;

                var msg = vim.SMarkerApi.Deserialize(data);
                switch (msg.code)
                {
                    case vim.SMarkerApi.Code.RpcCheckClashes:
                        // The short pass takes no input markers, both option flags set to false
                        // and a scale of 1.0.
                        NavisToEvvirel.InternalInstance.OpClashesGet(NavisToEvvirel.ClashesGetPass.Short, null, false, false, 1.0f,
                            (vim.SMarkerApi res) =>
                            {
                                // Only successful results above 512 markers are chunked; smaller
                                // or failed results go back in one message.
                                if (res.result == 0 && res.markers.Count > 512)
                                {
                                    doAnswerClashes(from, doAnswer, res);
                                    return;
                                }

                                doAnswer(vim.SMarkerApi.SerializeToBytes(res));
                            });
                        break;
                    case vim.SMarkerApi.Code.RpcGetClashes:
                        // The full pass takes the request's markers and its import, level and
                        // scale options.
                        NavisToEvvirel.InternalInstance.OpClashesGet(NavisToEvvirel.ClashesGetPass.Full, msg.markers, msg.clash_import_xml, msg.clash_box_height_as_level, msg.clash_box_scale,
                             (vim.SMarkerApi res) =>
                            {
                                if (res.result == 0 && res.markers.Count > 512)
                                {
                                    doAnswerClashes(from, doAnswer, res);
                                    return;
                                }

                                doAnswer(vim.SMarkerApi.SerializeToBytes(res));
                            });
                        break;

                    case vim.SMarkerApi.Code.RpcUpdateClashes:
                        NavisToEvvirel.InternalInstance.OpClashesUpdate(msg.markers, msg.clash_tests,
                             (vim.SMarkerApi res) =>
                             {
                                 // Update results may have null markers, which is why this check
                                 // adds a null test.
                                 if (res.result == 0 && res.markers != null && res.markers.Count > 512)
                                 {
                                     doAnswerClashes(from, doAnswer, res);
                                     return;
                                 }

                                 doAnswer(vim.SMarkerApi.SerializeToBytes(res));
                             });
                        break;
                }
            });
        }


        /// <summary>
        /// Announces itself with version 5.0 and the given app type; the second base argument is
        /// null.
        /// </summary>
        public AppNavisMaster(AppType app_type, string cadCustomId) : base(new AppConfig(cadCustomId) { type = app_type, major_version =5, minor_version = 0 }, null)
        {
        }

    }
}
