using UnityEngine;

/// <summary>Attach under a collectible's root: draws your sparkle material (sein_fade_stars_add texture) as a soft particle wisp
/// around the pickup while it waits, and fires a burst on collection. Our own settings, not the import's thousand props.</summary>
[DisallowMultipleComponent]
public class CollectibleSparkle : MonoBehaviour
{
	[SerializeField] Material sparkleMaterial; // sein_fade_stars_add: set it on the coin/cube/heart/tree prefab
	[SerializeField, Min(0)] float radius = 0.45f;
	[SerializeField, Min(0)] float rate = 6f; // idle glints per second
	[SerializeField] Color colourA = new Color(1f, 0.96f, 0.72f);
	[SerializeField] Color colourB = new Color(0.85f, 0.95f, 1f);
	[SerializeField] float heightOffset = 0.15f;
	[Tooltip("Loop a glint round the pickup while it waits. Off: only the burst on collection.")]
	[SerializeField] bool idleGlint = true;
	ParticleSystem _ps;

	/// <summary>
	/// With idle glint off, nothing is built here; Burst builds a non-looping emitter on demand.
	/// </summary>
	void Awake() { if (idleGlint) Build(true); }

	void Build(bool loop)
	{
		var go = new GameObject("~Sparkle");
		go.transform.SetParent(transform, false);
		go.transform.localPosition = new Vector3(0, heightOffset, 0);
		_ps = go.AddComponent<ParticleSystem>();
		var main = _ps.main;
		// Loop and playOnAwake follow together: the idle wisp starts itself, the burst emitter
		// only emits when Emit is called.
		main.loop = loop;
		main.playOnAwake = loop;
		main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
		main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
		main.startColor = new ParticleSystem.MinMaxGradient(colourA, colourB);
		main.maxParticles = 16;
		// World space lets a burst's particles stay where they spawned once the emitter is
		// detached and the pickup is gone.
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.gravityModifier = -0.04f; // drift upward slowly
		var em = _ps.emission;
		// The burst emitter has no continuous emission; only the explicit Emit produces particles.
		em.rateOverTime = loop ? rate : 0;
		var shape = _ps.shape;
		shape.shapeType = ParticleSystemShapeType.Sphere;
		shape.radius = radius;
		shape.radiusThickness = 0.5f; // mostly shell, so glints read all around the coin not only near its centre
		// fade in, pop quickly out: quick star flashes (alpha over lifetime)
		var col = _ps.colorOverLifetime;
		col.enabled = true;
		var grad = new Gradient();
		grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
			new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
		col.color = grad;
		var size = _ps.sizeOverLifetime;
		size.enabled = true;
		size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.3f, 1, 1f));
		var rot = _ps.rotationOverLifetime;
		rot.enabled = true;
		rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
		var r = go.GetComponent<ParticleSystemRenderer>();
		r.material = sparkleMaterial;
		r.renderMode = ParticleSystemRenderMode.Billboard;
		r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		r.receiveShadows = false;
	}

	/// <summary>Sparkle burst on collection: comes off our parent, stops emitting and lets its particles fade, then self-destructs.</summary>
	public void Burst(int count = 6)
	{
		if (_ps == null) Build(false); // awake was skipped (idle glint off); build the burst emitter now
		// Unparenting first keeps the burst alive if the pickup is destroyed or disabled right
		// after collection.
		_ps.transform.SetParent(null, true);
		_ps.Emit(count);
		var main = _ps.main;
		main.loop = false;
		_ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
		// 1.5 s exceeds the longest start lifetime of 1.1 s, so every particle finishes fading
		// before the object goes.
		Destroy(_ps.gameObject, 1.5f);
	}
}
