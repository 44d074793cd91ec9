using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ComponentTests : EngineTest
{
	[Fact]
	public void RotateYSpinsAtItsRate()
	{
		CRotateY rotate = new GameObject("Spinner").AddComponent<CRotateY>();
		rotate.m_DegreePerSecond = 90f;
		EngineHost.Frames(60);
		Assert.Equal(90f, rotate.transform.localEulerAngles.y, 2);
	}

	[Fact]
	public void LockScaleResetsScale()
	{
		CLockScale lockScale = new GameObject().AddComponent<CLockScale>();
		lockScale.transform.localScale = new Vector3(2f, 3f, 4f);
		EngineHost.Frame();
		Assert.Equal(Vector3.one, lockScale.transform.localScale);
	}

	[Fact]
	public void DeactivateOnStartHidesTheObject()
	{
		GameObject go = new GameObject();
		go.AddComponent<CDeactivateOnStart>();
		Assert.True(go.activeSelf);
		EngineHost.Frame();
		Assert.False(go.activeSelf);
	}

	[Fact]
	public void DontDestroyOnLoadSurvivesASceneLoad()
	{
		GameObject kept = new GameObject("Kept");
		kept.AddComponent<CDontDestroyOnLoad>();
		GameObject dropped = new GameObject("Dropped");
		SceneManager.LoadScene("Next");
		EngineHost.Frame();
		Assert.True(kept);
		Assert.False(dropped);
	}

	[Fact]
	public void DrawFpsShowsTheRate()
	{
		new GameObject().AddComponent<CDrawFps>();
		EngineHost.Frames(70);
		Assert.Equal("60.0Fps", Assert.Single(EngineHost.ScreenTexts).text);
	}

	class SpawnProbe : MonoBehaviour
	{
		public static readonly List<Vector3> Spawned = new List<Vector3>();
		void Start()
		{
			if (name == "Crowd(Clone)")
				Spawned.Add(transform.position);
		}
	}

	[Fact]
	public void SpawnManySpawnsWideningRows()
	{
		GameObject template = new GameObject("Crowd");
		template.AddComponent<SpawnProbe>();
		SpawnProbe.Spawned.Clear();
		CSpawnMany spawner = new GameObject("Spawner").AddComponent<CSpawnMany>();
		spawner.m_NbSpawn = 4;
		spawner.m_ObjectToSpawn = template;
		EngineHost.Frame();
		Assert.Equal(new[] { new Vector3(-0.5f, 0f, 3f), new Vector3(-1f, 0f, 4f), new Vector3(0f, 0f, 4f), new Vector3(-1.5f, 0f, 5f) }, SpawnProbe.Spawned);
	}
}
