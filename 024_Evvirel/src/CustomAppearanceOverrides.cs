/*
 * Reads a saved viewpoint's material overrides and turns the path link inside one override into a
 * vector of index numbers by calling a static non-public method of the Navisworks API assembly.
 * The static constructor finds that method by name and wraps it in a dynamic method, so the
 * delegate exists before any call to GetIndexPath. GetAppearanceOverrides fills an
 * LcOpMaterialOverrideVec for one viewpoint, and GetIndexPath then takes one override plus a
 * kernel pointer and returns a freshly filled LcUInt32Vector.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Internal.ApiImplementation;
using System.Linq;

namespace Evvirel
{
    /// <summary>
    /// Has the ability to get appearance overrides from a viewpoint.
    /// </summary>
    public class CustomAppearanceOverrides
    {
        private const string LcOpKernelCreateIndexPathMethodName = "LcOpKernel.CreateIndexPath";

        private static readonly CreateIndexPathDelegate CreateIndexPathForPathLink;

        static CustomAppearanceOverrides()
        {
            // Runs once before the class is first used; if the lookup throws, the exception
            // surfaces as a TypeInitializationException and every later use of the class fails as
            // well.
            CreateIndexPathForPathLink = CreateMethodViaIl(GetNativeMethodInfo());
        }

        private static unsafe CreateIndexPathDelegate CreateMethodViaIl(MethodInfo nativeMethodInfo)
        {
            var types = new[] {typeof (void*), typeof (void*), typeof (void*)};
            // Giving the native method's module as owner lets the dynamic method call a non-public
            // member of that module.
            var dynamicMethod = new DynamicMethod(
                "CreateIndexPath",
                typeof(bool), // return type
                types, // arguments
                nativeMethodInfo.Module);

            var il = dynamicMethod.GetILGenerator(256);
            // The three pointer arguments are pushed in order and passed straight through, and the
            // native method's bool result is returned unchanged.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.EmitCall(OpCodes.Call, nativeMethodInfo, null);
            il.Emit(OpCodes.Ret);

            // Positions start at 1 here because position 0 stands for the return value.
            dynamicMethod.DefineParameter(1, ParameterAttributes.In, "lcOpKernelNativePtr");
            dynamicMethod.DefineParameter(2, ParameterAttributes.In, "pathLinkNativePtr");
            dynamicMethod.DefineParameter(3, ParameterAttributes.In, "vectorNativePtr");

            return (CreateIndexPathDelegate)dynamicMethod.CreateDelegate(typeof(CreateIndexPathDelegate));
        }

        /// <summary>
        /// Gets the method info of the native "CreateIndexPath" call.
        /// </summary>
        private static MethodInfo GetNativeMethodInfo()
        {
            var dllHandle = typeof (Application).Assembly.GetModules();
            MethodInfo mi;
            if (dllHandle.Length > 0)
            {
                // Only the first module is searched, and only its static non-public methods; the
                // first one whose name matches exactly is used.
                mi = dllHandle[0].GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).FirstOrDefault(item =>
                item.Name == LcOpKernelCreateIndexPathMethodName);
                
                if (mi == null)
                    throw new InvalidOperationException("Method not found inside NW application module");
            }
            else
            {
                throw new InvalidOperationException("NW application module not found");
            }
            return mi;
        }


        public static LcOpMaterialOverrideVec GetAppearanceOverrides(SavedViewpoint svp)
        {
            var m = new LcOpMaterialOverrideVec();
            // The vector starts empty and is filled in place for the given viewpoint.
            Application.ActiveDocument.State.GetViewSavedAttibuteMaterial(svp, m);
            return m;
        }

        public static unsafe LcUInt32Vector GetIndexPath(IntPtr lcOpKernelNativePtr, LcOpMaterialOverride mo)
        {
            // The first pointer-sized value stored at the override's handle is passed as the path
            // link, and the new vector's handle is passed so the native call can fill it.
            var pathLinkNativePtr = Marshal.ReadIntPtr(mo.GetHandle());
            var m = new LcUInt32Vector();
            var vectorNativePtr = m.GetHandle();

            CreateIndexPathForPathLink(
                (void *)lcOpKernelNativePtr,
                (void*)pathLinkNativePtr,
                (void*)vectorNativePtr);

            // Keeps the managed override reachable until the native call returns, since nothing
            // references mo after its handle was read.
            GC.KeepAlive(mo);

            return m;
        }

        /// <summary>
        /// Must match the dynamic method's signature exactly, which CreateDelegate requires.
        /// </summary>
        public unsafe delegate bool CreateIndexPathDelegate(
            void* lcOpKernelNativePtr,
            void* pathLinkNativePtr,
            void* vectorNativePtr);
    }
}
