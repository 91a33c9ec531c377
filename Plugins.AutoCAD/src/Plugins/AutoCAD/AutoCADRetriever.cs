/*
 * Matches a process by name, then reads its active document's name through late-bound COM and C#
 * runtime binder calls. GetDocumentInfo fetches a running COM object, wraps it and reads a member,
 * then wraps that result and reads another member to get the document string. That string decides
 * whether a DocumentInfo is built, and it supplies the name and, through a Path method, the group
 * name. Every member and method name comes from ResourceStrings by number, so all binding happens
 * only at run time.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerProcessAndPidHash)]
    public class AutoCADRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Matches when the process name equals a resource string, compared ordinally and ignoring
        /// case.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, ResourceStrings.GetString(16658), StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) => GetAutoCADDocumentName();

        private DocumentInfo GetAutoCADDocumentName()
        {
            DocumentInfo documentInfo = null;
            object comObject = null;
            try
            {
                // There is no catch, so a failure here or in any later binding reaches the caller
                // once the finally block has run.
                comObject = MarshalEx.GetActiveObject(ResourceStrings.GetString(16655));
                // The same static method of ReflectionDynamicWrapperExtension wraps both the COM
                // object here and the active document below before their members are read.
                object autocad = InvokeStatic(typeof(ReflectionDynamicWrapperExtension), ResourceStrings.GetString(16746), comObject);
                object activeDocument = GetMember(autocad, ResourceStrings.GetString(16763));
                object documentWrapper = InvokeStatic(typeof(ReflectionDynamicWrapperExtension), ResourceStrings.GetString(16746), activeDocument);
                object doc = GetMember(documentWrapper, ResourceStrings.GetString(16743));

                // The result is cast to bool, so the chosen string method must return one; when it
                // returns true no DocumentInfo is built.
                if ((bool)InvokeStatic(typeof(string), ResourceStrings.GetString(16728), doc))
                {
                    // The finally block still runs on this early return.
                    return null;
                }

                documentInfo = new DocumentInfo
                {
                    DocumentGroupName = (string)InvokeStatic(typeof(Path), ResourceStrings.GetString(16718), doc),
                    DocumentName = (string)doc,
                    DocumentType = ResourceStrings.GetString(16706)
                };
            }
            finally
            {
                // Stays null only when the first fetch threw, leaving nothing to pass on.
                if (comObject != null)
                {
                    // Runs on success, on the early null return and when an exception escapes.
                    InvokeStaticDiscarded(typeof(Marshal), ResourceStrings.GetString(16818), comObject);
                }
            }
            return documentInfo;
        }

        private static object GetMember(object target, string memberName)
        {
            // A new binder and call site are built on every call, so no binding is cached between
            // lookups; typeof(AutoCADRetriever) sets the accessibility context.
            var binder = Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(AutoCADRetriever),
                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
            var site = CallSite<Func<CallSite, object, object>>.Create(binder);
            return site.Target(site, target);
        }

        private static object InvokeStatic(Type type, string methodName, object argument)
        {
            // The null type-argument list means no explicit generic arguments, and the call
            // resolves against the Type passed as the first site argument.
            var binder = Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(AutoCADRetriever), StaticCallArguments());
            var site = CallSite<Func<CallSite, Type, object, object>>.Create(binder);
            return site.Target(site, type, argument);
        }

        private static void InvokeStaticDiscarded(Type type, string methodName, object argument)
        {
            // ResultDiscarded lets the binder accept a method whose return value, if any, is
            // ignored, matching the Action-typed site.
            var binder = Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, methodName, null, typeof(AutoCADRetriever), StaticCallArguments());
            var site = CallSite<Action<CallSite, Type, object>>.Create(binder);
            site.Target(site, type, argument);
        }

        private static CSharpArgumentInfo[] StaticCallArguments()
        {
            // UseCompileTimeType with IsStaticType makes the first argument name the type whose
            // static method is called; the second argument binds by its runtime type.
            return new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            };
        }
    }
}
