using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A dull blob at each player's feet while the ground under them is in shade, or above a surface that catches no realtime
/// shadow at all (a huge or wide building casting past the cascades repeats the "shadow silently vanished" failure with no
/// obvious fix). Where the ground is in sun the realtime caster shadow reads, so measured straight down at each player the
/// blob is fainter there and mostly carries overhangs, eaves, and other casters the directional light cannot get at.
/// </summary>
public class ContactShadows : MonoBehaviour
{
	public Material material; // URP/Unlit/ContactShadows
	[Tooltip("Opacity where the ground under the player is in shade: the blob is the only shadow there.")]
	[Range(0f, 1f)] public float shadeOpacity = 0.8f;
	[Tooltip("Opacity in sun, where the realtime shadow is already visible.")]
	[Range(0f, 1f)] public float sunOpacity = 0.35f;
	[Tooltip("Blob radius (m) with the feet on the ground.")]
	public float radius = 0.55f;
	[Tooltip("Height above the ground (m) at which the blob has faded out.")]
	public float fadeHeight = 7f;
	public float maxDrop = 40f;

	static readonly int OpacityId = Shader.PropertyToID("_Opacity");

	class Blob
	{
		public PlayerController player;
		public Renderer[] body; // the actual model parts, whatever the rig names them
		public Transform transform;
		public Renderer renderer;
		public float sun = 1;
	}

	readonly List<Blob> _blobs = new List<Blob>();
	readonly RaycastHit[] _hits = new RaycastHit[8];
	MaterialPropertyBlock _mpb;
	Mesh _quad;
	float _rescan;

	void OnEnable()
	{
		// Headless builds draw nothing, and without a material there is nothing to render, so the
		// component switches itself off.
		if (Application.isBatchMode || material == null) { enabled = false; return; }
		_mpb = new MaterialPropertyBlock();
		_quad = BuildQuad();
	}

	void OnDisable()
	{
		foreach (var b in _blobs)
			if (b.transform != null) Destroy(b.transform.gameObject);
		_blobs.Clear();
		if (_quad != null) Destroy(_quad);
	}

	void LateUpdate()
	{
		// Player lookup runs at most once per unscaled second, which stays on schedule even when
		// the game is paused or time is scaled.
		if (Time.unscaledTime >= _rescan) { _rescan = Time.unscaledTime + 1f; Sync(); }
		Light sun = RenderSettings.sun;
		Vector3 toSun = sun != null ? -sun.transform.forward : Vector3.up; // a directional light shines one way; this is against it
		for (int i = _blobs.Count - 1; i >= 0; i--)
		{
			var b = _blobs[i];
			// Iterating backwards lets a departed player's entry be removed without skipping the
			// next one.
			if (b.player == null) { Destroy(b.transform.gameObject); _blobs.RemoveAt(i); continue; }
			Place(b, toSun);
		}
	}

	void Sync()
	{
		foreach (var p in FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude))
		{
			bool have = false;
			foreach (var b in _blobs)
				if (b.player == p) { have = true; break; }
			if (have) continue;
			// DontSave keeps the runtime blobs out of saved scenes.
			var go = new GameObject("ContactShadow_" + p.name) { hideFlags = HideFlags.DontSave };
			go.transform.SetParent(transform, false);
			go.AddComponent<MeshFilter>().sharedMesh = _quad;
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = material;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
			mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			_blobs.Add(new Blob { player = p, body = p.GetComponentsInChildren<SkinnedMeshRenderer>(true), transform = go.transform, renderer = mr });
		}
	}

	void Place(Blob b, Vector3 toSun)
	{
		PlayerController p = b.player;
		// Hidden in a hiding spot: the player is off in the dark with nothing to be shadow on, and a blob there is a bright dot hanging in it.
		if (!p.isActiveAndEnabled || p.HasInvisibilityCloak || !AnyVisible(b.body) || !Ground(p, out RaycastHit ground)) { b.renderer.enabled = false; return; }
		float drop = p.transform.position.y - ground.point.y;
		// A blob in the air beside you is what the realtime shadow never is, so hovering over a platform edge asks for one.
		float groundFade = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, fadeHeight, drop));
		if (groundFade <= 0.01f) { b.renderer.enabled = false; return; } // faded out: too high above the ground for a blob
		// Realtime shadow where there is any to give: the player in sun, or with something overhead to cast one on the ground (a roof).
		bool inSun = !Physics.Raycast(ground.point + ground.normal * 0.1f, toSun, 300f, ~0, QueryTriggerInteraction.Ignore);
		// Eased at 3 units per second, so moving into or out of shade fades the opacity over about
		// a third of a second rather than popping.
		b.sun = Mathf.MoveTowards(b.sun, inSun ? 1f : 0f, Time.deltaTime * 3f);
		// The blob widens as the player rises, up to 1.7 times its radius at fadeHeight.
		float r = radius * Mathf.Lerp(1f, 1.7f, Mathf.Clamp01(drop / fadeHeight));
		// Lifted 2 cm off the surface to avoid z-fighting with the ground.
		b.transform.SetPositionAndRotation(ground.point + ground.normal * 0.02f, Quaternion.FromToRotation(Vector3.up, ground.normal));
		b.transform.localScale = new Vector3(r * 2f, 1f, r * 2f);
		b.renderer.GetPropertyBlock(_mpb);
		_mpb.SetFloat(OpacityId, Mathf.Lerp(shadeOpacity, sunOpacity, b.sun) * groundFade);
		b.renderer.SetPropertyBlock(_mpb);
		b.renderer.enabled = true;
	}

	static bool AnyVisible(Renderer[] body)
	{
		foreach (Renderer r in body)
			if (r != null && r.enabled && r.gameObject.activeInHierarchy) return true;
		return false;
	}

	bool Ground(PlayerController p, out RaycastHit ground)
	{
		ground = default;
		// The ray starts 0.3 m up so feet sunk slightly into the floor still hit it; the hit
		// buffer holds 8, so further surfaces are ignored.
		int n = Physics.RaycastNonAlloc(p.transform.position + Vector3.up * 0.3f, Vector3.down, _hits, maxDrop, ~0, QueryTriggerInteraction.Ignore);
		float best = float.MaxValue;
		for (int j = 0; j < n; j++)
		{
			// Distance, not array order: keep the nearest surface under the feet.
			if (_hits[j].distance >= best) continue;
			if (_hits[j].collider.GetComponentInParent<PlayerController>() != null) continue; // another player standing below
			best = _hits[j].distance;
			ground = _hits[j];
		}
		return best < float.MaxValue;
	}

	static Mesh BuildQuad()
	{
		var m = new Mesh { name = "ContactShadowQuad", hideFlags = HideFlags.DontSave };
		m.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
		m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
		// Winding is chosen so the quad faces up (+y) after normals are recalculated.
		m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
		m.RecalculateNormals();
		m.RecalculateBounds();
		return m;
	}
}
