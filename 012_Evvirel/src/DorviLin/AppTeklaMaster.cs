/*
 * Handles clash-marker requests for a Tekla master client. doAnswerClashes sends res.markers back
 * to the requester in batches through chained rpcAnswerClashes requests, each batch only after the
 * previous one succeeded, and finally answers the original call with res.clash_tests.
 * rpcRequestClashes answers null when setRpcActive returns false, otherwise deserializes the
 * request on the MarkersApp dispatcher.
 */
using Evvirel;
using System;
using vim;
using static DorviLin.RPC;

namespace DorviLin
{
   public class AppTeklaMaster : AppCadMasterClient
   {
      public AppTeklaMaster(AppType app_type, string teklaCadFullId) : base(new AppConfig(teklaCadFullId)
      {
         type = app_type,
         major_version = 5,
         minor_version = 0,
      }, null)
      { }

      void doAnswerClashes(AppCommon from, Action<byte[]> answer, SMarkerApi res)
      {
         int count = res.markers.Count;
         int cur = 0;
         // post is declared as null first so the lambda can refer to itself and start the next
         // batch from the request callback.
         Action post = null;
         post = () =>
         {
            var api = new SMarkerApi() { code = res.code, result = 0 };

            if (cur < count)
            {
               // Example: 1100 markers go out as batches of 512, 512 and 76, then a fourth call
               // reaches the else branch and answers.
               const int C_STEP = 512;
               api.markers = new System.Collections.Generic.List<SMarker>();
               for (int i = 0; i < C_STEP; i++)
               {
                  if (cur >= count)break;
                  api.markers.Add(res.markers[cur++]);
               }
               from.rpc.request("rpcAnswerClashes", SMarkerApi.SerializeToBytes(api), (r, data) =>
               {
                  if (r != Result.SUCCEEDED) return;
                  post();
               });
            }
            else
            {
               api.clash_tests = res.clash_tests;
               answer(SMarkerApi.SerializeToBytes(api));
            }
         };
         post();
      }
      public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
      {
         if (!setRpcActive())
         {
            answer(null);
            return;
         }

         MarkersApp.Instance.dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
         {
            if (MarkersApp.Instance == null) return;

            var api = SMarkerApi.Deserialize(data);
            string CADId = api.code.ToString();
         }));
      }
   }
}
