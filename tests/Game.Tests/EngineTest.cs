using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the tests that run components: a fresh player with the game's data folder as its working folder.
/// </summary>
public abstract class EngineTest
{
	protected EngineTest()
	{
		Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "data"));
		EngineHost.Reset();
	}

	/// <summary>
	/// What the code wrote to the log while the action ran.
	/// </summary>
	protected static string CaptureLog(Action action)
	{
		TextWriter saved = Console.Out;
		StringWriter log = new StringWriter();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(saved);
		}
		return log.ToString();
	}

	/// <summary>
	/// Runs the calling test again in a fresh load of the game, as a new run of the program: the game's statics
	/// (CGameSys starts once a process) begin anew. Returns true to the caller, which then returns; inside the
	/// fresh load it returns false and the test runs.
	/// </summary>
	protected bool InFreshProgram([CallerMemberName] string test = null)
	{
		if (AssemblyLoadContext.GetLoadContext(GetType().Assembly) != AssemblyLoadContext.Default)
			return false;
		RunFresh(test);
		return true;
	}

	/// <summary>Runs a method of this test class in a fresh load of the game (a new run of the program).</summary>
	protected object RunFresh(string method, params object[] args)
	{
		FreshProgram program = new FreshProgram();
		try
		{
			Type type = program.LoadFromAssemblyPath(GetType().Assembly.Location).GetType(GetType().FullName);
			object instance = Activator.CreateInstance(type);
			object result = type.GetMethod(method).Invoke(instance, args);
			(instance as IDisposable)?.Dispose();
			return result;
		}
		catch (TargetInvocationException e)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			return null;
		}
		finally
		{
			program.Unload();
		}
	}

	/// <summary>Another run of the program beside this one (a fresh load of the game): an instance of this test class.</summary>
	protected object OtherProgram()
	{
		FreshProgram program = new FreshProgram();
		m_OtherPrograms.Add(program);
		return Activator.CreateInstance(program.LoadFromAssemblyPath(GetType().Assembly.Location).GetType(GetType().FullName));
	}

	readonly System.Collections.Generic.List<FreshProgram> m_OtherPrograms = new System.Collections.Generic.List<FreshProgram>();

	/// <summary>Calls a method of a test instance of another program.</summary>
	protected static object Call(object program, string method, params object[] args)
	{
		try
		{
			return program.GetType().GetMethod(method).Invoke(program, args);
		}
		catch (TargetInvocationException e)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			return null;
		}
	}

	/// <summary>The game and its host loaded anew; the runtime and the test framework stay shared.</summary>
	class FreshProgram : AssemblyLoadContext
	{
		public FreshProgram() : base(true) {}

		protected override Assembly Load(AssemblyName name)
		{
			if (name.Name != "Game" && name.Name != "Example")
				return null;
			return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
		}
	}
}
