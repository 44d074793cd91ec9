using System;
using System.IO;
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
}
