using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Scripts that work on their own, driven through the engine stand-in's frame loop.</summary>
public class ComponentTests
{
    public ComponentTests()
    {
        EngineHost.Reset();
        EngineHost.Log = null;
    }

    [Fact]
    public void DemoTurningAroundTurnsAtSpeedTimesGlobalSpeed()
    {
        var demo = new GameObject("Demo").AddComponent<Demo_TurningAround>();
        demo.rotSpeed_Y = 90f;
        demo.globalSpeed = 2f;

        EngineHost.Run(0.5f);

        Assert.Equal(90f, demo.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void PortalHealthFreezesTimeAtZeroAndIgnoresLaterDamage()
    {
        var portal = new GameObject("Portal").AddComponent<PortalHealth>();
        EngineHost.Step();

        portal.TakeDamage(400f);
        Assert.Equal(600f, portal.currentHealth);
        Assert.Equal(1f, Time.timeScale);

        portal.TakeDamage(-1000f);
        Assert.Equal(1000f, portal.currentHealth);

        portal.TakeDamage(1000f);
        Assert.True(portal.IsDestroyed());
        Assert.Equal(0f, Time.timeScale);

        Time.timeScale = 1f;
        portal.TakeDamage(-50f);
        Assert.Equal(0f, portal.currentHealth);
    }
}
