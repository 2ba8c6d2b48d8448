/*
 * Tracks the active document and model of a CAD peer from the marker messages it sends, and
 * exposes hooks for subclasses. OnInputMsg parses each message whose type & 63 is zero as an
 * SMarkerApi. It updates the tracked document for opened, renamed and closed events, then passes
 * the marker to onInputMsg.
 */
using System;
using System.IO;

namespace DorviLin
 {
     public class AppCadMirrorClient : AppMirrorClient
     {
         public string? documentActive { get; private set; }
         public string? modelActive { get; private set; }
         /// <summary>
         /// Falls back to the document when the model is empty; for example, model "" and document
         /// C:\d\x.dwg give x.dwg.
         /// </summary>
         public string? ModelName => Path.GetFileName((string.IsNullOrEmpty(modelActive) ? documentActive : modelActive));

         protected virtual void OnDocumentActive(string prevDoc, string? newDoc, string? newModel, bool renamed)
         {
         }

         /// <summary>
         /// Calls OnDocumentActive only on a real change, passing the previous document, so
         /// reopening the same name raises nothing.
         /// </summary>
         private void onDocumentActive(string? documentActive, string? modelActive, bool renamed)
        {
            if (string.Equals(this.documentActive, documentActive))
                return;
            string prevDoc = this.documentActive;
            this.documentActive = documentActive;
            this.modelActive = modelActive;

            OnDocumentActive(prevDoc, documentActive, modelActive, renamed);
        }
         
         protected virtual void onInputMsg(vim.SMarkerApi sm)
         {
         }

         public override void OnInputMsg(AppCommon from, Router.Msg msg)
         {
             // Do not track errors and broadcasts from AppMaster
             base.OnInputMsg(from, msg);
             if ((msg.type & 63) != 0)
                 return;

             // Parse failures are logged and swallowed so later messages are still handled;
             // exceptions thrown by onInputMsg overrides are caught the same way.
             try
             {
                vim.SMarkerApi sm = vim.SMarkerApi.Deserialize(msg.buf);
                amazon.lib.Log.Write(ralveto.Utils.GlobalConfig.LogFlag.REMOTE, $"OnInputMsg: {sm.code}: [{sm.file_name}]");
             
                switch (sm.code)
                {
                    case vim.SMarkerApi.Code.OnDocumentOpened:
                    case vim.SMarkerApi.Code.OnDocumentRenamed:
                        switch (sm.code)
                        {
                            case vim.SMarkerApi.Code.OnDocumentOpened:
                                onDocumentActive(sm.file_name, sm.model_name, false);
                                break;
                            case vim.SMarkerApi.Code.OnDocumentRenamed:
                                if (string.Equals(documentActive, sm.file_name_prev))
                                    onDocumentActive(sm.file_name, sm.model_name, true);
                                break;
                        }
                        break;
                    case vim.SMarkerApi.Code.OnDocumentClosed:
                        if (string.Equals(documentActive, sm.file_name))
                            onDocumentActive(null, null, false);
                        break;
                }

                onInputMsg(sm);
             }
             catch (Exception ex)
             {
                 SLog.Write(ex.ToString());
             }
         }
         
         public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }
     }
 }
