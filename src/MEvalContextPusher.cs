/*
 * Pushes an evaluation context when built and pops it on Dispose, for use in a using block.
 */
using UnityEngine;

public class MEvalContextPusher : System.IDisposable {

	public MEvalContextPusher(MData data){
		// With null data nothing is pushed, so Dispose pops nothing.
		if (data != null) {
			context = new MEvalContext(data);
			MEvalContext.Push(context);
		}
	}
	
	public MEvalContextPusher(MEvalContext ectx){
		context = ectx;
		if (context != null){
			MEvalContext.Push(context);
		}
	}
	
	public MEvalContext context { get; private set; }

	~MEvalContextPusher(){
		Dispose();
	}
	
	public void Dispose(){
		if (context != null)
		{
			MEvalContext ctx = MEvalContext.instance as MEvalContext;
			if ((object)ctx != (object)context) Debug.Log("Evaluation context state is broken");
			// Cleared first so that a later Dispose or the finalizer pops only once.
			context = null;
			MEvalContext.Pop();
		}		
	}
}
