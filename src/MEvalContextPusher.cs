//===================================================================================================================
//  class MEvalContextPusher
//
//  RAII class to make push and pop of evaluation contexts safer.
//===================================================================================================================

using System;
using UnityEngine;

public class MEvalContextPusher : IDisposable
{
    public MEvalContext context
    {
        get;
        private set;
    }

    //  MEvalContextPusher - c o n s t r u c t o r
    //

    public MEvalContextPusher(MData data)
    {
        // Null data pushes nothing, and Dispose then pops nothing.
        if (data != null)
        {
            context = new MEvalContext(data);
            MEvalContext.Push(context);
        }
    }

    //  MEvalContextPusher - as - nested context ctor
    //

    public MEvalContextPusher(MEvalContext ectx)
    {
        context = ectx;
        if (context != null)
        {
            MEvalContext.Push(context);
        }
    }

    //  MEvalContextPusher - i m p l e m e n t   I D i s p o s a b l e 
    //

    public void Dispose()
    {
        if (context != null)
        {
            // A mismatch means pushes and pops are unbalanced; it is only logged, and the pop
            // still happens.
            if (MEvalContext.instance != context)
            {
                Debug.Log("Evaluation context state is broken");
            }

            // context is cleared before popping, so a second Dispose does not pop again.
            context = null;
            MEvalContext.Pop();
        }
    }
}
