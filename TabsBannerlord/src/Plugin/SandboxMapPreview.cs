/*
 * Builds a battle map from the sandbox menu's options and renders a still picture of it into an
 * off-screen texture for the menu to show. Want turns the options into a signature and calls Build
 * only once that choice has held for the settle period, so it must be called repeatedly, not once
 * per change. Build replaces the geometry under a hidden root, strips its physics, moves it onto
 * the preview layer and picks a camera framing for the map kind. Render draws that framing once
 * per build or texture resize, activating the root only while the camera renders.
 */
using System;
using BepInEx.Logging;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
	/// <summary>
	/// The sandbox menu's map preview. The geometry is kept in an idle root far
	/// below the world, on its own layer, and rendered with an off-screen
	/// camera into a <see cref="RenderTexture"/> the menu draws.
	/// </summary>
	internal sealed class SandboxMapPreview : IDisposable
	{
		private const int Layer = 31; // Unity's last free layer, off every camera's mask but this one's
		private const float Settle = 0.35f; // quiet period before spending a full rebuild

		/// <summary>
		/// Parent of the camera, both lights and every built map; kept inactive outside Render so
		/// its contents neither show nor run in the live scene.
		/// </summary>
		private readonly GameObject _root;
		private readonly Camera _camera;
		/// <summary>
		/// _wanted is the latest requested signature and _shown the one last built; Pending
		/// compares the two.
		/// </summary>
		private string _shown = "", _wanted = "";
		private float _wantedAt;
		private SiegeBattleGeometry _geometry;
		private RenderTexture _texture;

		private SandboxMapKind _kind;
		private Vector3 _focus;
		private float _distance = 230f, _pitch = 30f;
		/// <summary>
		/// _dirty means the texture no longer matches the geometry or framing and the next Render
		/// must redraw it.
		/// </summary>
		private bool _dirty = true, _disposed;

		public string Error { get; private set; } = "";

		public Texture Texture => _texture;
		public bool Pending => _wanted != _shown;

		public SandboxMapPreview()
		{
			_root = new GameObject("Bannerlord map preview")
			{ hideFlags = HideFlags.HideAndDontSave, layer = Layer };
			_root.transform.position = new Vector3(0f, -32000f, 0f);
			_root.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(_root);
			var camera_object = new GameObject("Map preview camera")
			{ hideFlags = HideFlags.HideAndDontSave, layer = Layer };
			camera_object.transform.SetParent(_root.transform, false);
			_camera = camera_object.AddComponent<Camera>();
			_camera.enabled = false;
			_camera.fieldOfView = 40f;
			_camera.clearFlags = CameraClearFlags.SolidColor;
			// With Layer 31, -1 << 31 leaves only bit 31 set, so the mask selects that single
			// layer.
			_camera.cullingMask = -1 << Layer; // this world's geometry, and nothing else
			_camera.useOcclusionCulling = false;
			_camera.allowHDR = false;
			_camera.nearClipPlane = 0.5f;
			_camera.farClipPlane = 2000f;
			Light("Map preview sun", Quaternion.Euler(48f, 35f, 0f), 1.1f,
				new Color(1f, 0.96f, 0.88f));
			Light("Map preview fill", Quaternion.Euler(20f, -140f, 0f), 0.45f,
				new Color(0.78f, 0.86f, 1f));
		}

		/// <summary>
		/// Adds an unshadowed directional light whose culling mask limits it to the preview layer,
		/// so it lights the preview alone.
		/// </summary>
		private void Light(string name, Quaternion rotation, float intensity, Color color)
		{
			var object_ = new GameObject(name)
			{ hideFlags = HideFlags.HideAndDontSave, layer = Layer };
			object_.transform.SetParent(_root.transform, false);
			object_.transform.localRotation = rotation;
			var light = object_.AddComponent<Light>();
			light.type = LightType.Directional;
			light.intensity = intensity;
			light.color = color;
			light.shadows = LightShadows.None;
			light.cullingMask = -1 << Layer;
		}

		/// <summary>
		/// Only the options that change the built world go into the key; a field-only switch
		/// changed on a siege map leaves the key, and the preview, as they were.
		/// </summary>
		private static string Signature(SandboxMapOptions o)
		{
			var key = o.Kind + "|" + o.Timber + o.Snow + "|" + o.Seed;
			if (o.Kind == SandboxMapKind.Siege)
			{
				key += "|" + o.LeftBreach + o.RightBreach
					+ o.LeftTower + o.RightTower + o.Ram + o.Artillery;
			}
			if (o.Kind == SandboxMapKind.Field)
			{
				key += "|" + o.Ground + o.Flavor + o.River + o.Village
					+ o.Ruins + o.Hill + o.Camp;
			}
			return key;
		}

		/// <summary>
		/// Rebuilds at most once a <see cref="Settle"/> period: every pick
		/// starts it over, so sweeping the settlement list never rebuilds
		/// the world once per click — it rebuilds once, at its last value.
		/// </summary>
		public void Want(SandboxMapOptions o)
		{
			var wanted = Signature(o);
			if (wanted != _wanted)
			{
				_wanted = wanted;
				_wantedAt = Time.unscaledTime;
			}
			// With no geometry yet the wait is zero, so the first request builds at once.
			// Otherwise a pick at 10.0 s and another at 10.2 s restarts the clock, and the build
			// happens on the first call at or after 10.55 s.
			if (_wanted == _shown || Time.unscaledTime - _wantedAt < (_geometry == null ? 0f : Settle))
			{
				return;
			}
			// Marked shown before building, so a build that throws is not retried on every call
			// until the options change.
			_shown = _wanted;
			Build(o);
		}

		private void Build(SandboxMapOptions o)
		{
			// The old map goes first; if the new one fails, _geometry stays null and Render draws
			// nothing while Error says why.
			_geometry?.Dispose();
			_geometry = null;
			_dirty = true;
			Error = "";
			try
			{
				var style = o.Timber ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle;
				var geometry = new SiegeBattleGeometry();
				_kind = o.Kind;
				switch (o.Kind)
				{
					case SandboxMapKind.Siege:
					{
						var options = new SiegeBuildOptions
						{
							Style = style,
							Snow = o.Snow,
							LeftBreach = o.LeftBreach,
							RightBreach = o.RightBreach,
							LeftTower = o.LeftTower,
							RightTower = o.RightTower,
							HasRam = o.Ram,
						};
						if (o.Artillery)
						{
							options.Artillery = new[] { 2, 1, 1, 3 };
						}
						geometry.Build(_root.transform, (Shader)null, options);
						_focus = new Vector3(0f, 4f, -26f);
						_distance = 240f;
						_pitch = 27f;
						break;
					}
					case SandboxMapKind.Arena:
						geometry.BuildArena(_root.transform, null, new ArenaBuildOptions
						{
							Style = style,
							Snow = o.Snow,
						});
						_focus = new Vector3(0f, 2f, 0f);
						_distance = 168f;
						_pitch = 38f;
						break;
					case SandboxMapKind.Field:
						// HillSide follows the seed's parity: seed 4 puts the hill at -1, seed 7
						// at 1.
						var ground = o.Ground;
						geometry.BuildField(_root.transform, null, new FieldBuildOptions
						{
							Seed = o.Seed,
							Ground = ground,
							Flavor = o.Flavor,
							// River and Bridge share the menu's one switch
							River = o.River,
							Bridge = o.River,
							Village = o.Village,
							Ruins = o.Ruins,
							Hill = o.Hill,
							HillSide = o.Seed % 2 == 0 ? -1 : 1,
							Camp = o.Camp,
							Style = style,
						});
						_focus = Vector3.zero;
						_distance = 330f;
						_pitch = 38f;
						break;
					default: // town, castle, keep
						// Castle and keep maps both build the castle variant; only the town kind
						// builds without it.
						var castle = o.Kind != SandboxMapKind.Town;
						geometry.BuildTown(_root.transform, null, new TownBuildOptions
						{
							Castle = castle,
							Style = style,
							Snow = o.Snow,
							Seed = o.Seed,
						});
						// A keep map whose build produced no keep hall falls back to the ordinary
						// town framing.
						if (o.Kind == SandboxMapKind.Keep && geometry.HasKeepHall)
						{
							_focus = geometry.KeepDoorFront + new Vector3(0f, 4f, 8f);
							_distance = 95f;
							_pitch = 34f;
						}
						else
						{
							_focus = new Vector3(0f, 4f, 0f);
							_distance = TownLayout.Radius(castle) * 3.1f;
							_pitch = 40f;
						}
						break;
				}
				// The preview is a still picture: no physics and no behaviours.
				foreach (var body in geometry.Root.GetComponentsInChildren<Rigidbody>(true))
				{
					// Removed at once rather than at the end of the frame, so none are left under
					// the root when it is next activated for a render.
					UnityEngine.Object.DestroyImmediate(body);
				}
				foreach (var collider in geometry.Root.GetComponentsInChildren<Collider>(true))
				{
					UnityEngine.Object.DestroyImmediate(collider);
				}
				foreach (var behaviour in geometry.Root.GetComponentsInChildren<MonoBehaviour>(true))
				{
					// Behaviours stay attached but disabled, so none of their updates run while
					// the root is briefly active in Render.
					behaviour.enabled = false;
				}
				// Every transform, not just the pieces' roots, goes onto the
				// preview's layer.
				foreach (var transform in geometry.Root.GetComponentsInChildren<Transform>(true))
				{
					transform.gameObject.layer = Layer;
					transform.gameObject.hideFlags = HideFlags.HideAndDontSave;
				}
				foreach (var light in geometry.Root.GetComponentsInChildren<Light>(true))
				{
					light.cullingMask = -1 << Layer;
				}
				_geometry = geometry;
				_camera.backgroundColor = o.Snow || o.Ground == FieldGround.Snow
					? new Color(0.74f, 0.8f, 0.87f) : new Color(0.62f, 0.76f, 0.88f);
			}
			catch (Exception e)
			{
				// The menu gets a short message through Error; the log gets the full exception.
				Error = "No preview: " + e.Message;
				BannerlordPlugin.Instance?.Log.LogWarning("[sandbox] preview failed: " + e);
			}
		}

		public void Render(int width, int height)
		{
			if (_disposed || _geometry == null)
			{
				return;
			}
			// A request of 3000 by 50 renders at 2048 by 64.
			width = Mathf.Clamp(width, 64, 2048);
			height = Mathf.Clamp(height, 64, 1280);
			// A missing, lost or resized texture is replaced, and a new texture always needs a
			// fresh render.
			if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
			{
				Release();
				_texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
				{
					name = "Bannerlord map preview",
					hideFlags = HideFlags.HideAndDontSave,
					filterMode = FilterMode.Bilinear,
					wrapMode = TextureWrapMode.Clamp,
					antiAliasing = 2,
				};
				if (!_texture.Create())
				{
					Release();
					Error = "The graphics device couldn't make the preview.";
					return;
				}
				_camera.targetTexture = _texture;
				_dirty = true;
			}
			// Once drawn, later calls return here and the menu keeps showing the same texture.
			if (!_dirty)
			{
				return;
			}
			_dirty = false;
			// offset points forward and down by the pitch: with pitch 30 and distance 230 it is
			// (0, -0.5, 0.866), putting the camera about 115 above and 199 behind the focus in the
			// root's space, looking along offset.
			var offset = Quaternion.Euler(_pitch, 0f, 0f) * Vector3.forward;
			_camera.aspect = (float)width / height;
			_camera.transform.localPosition = _focus - offset * _distance;
			_camera.transform.localRotation = Quaternion.LookRotation(offset);
			// Fog and the active render texture are global, so both are saved here and restored in
			// finally even if the render throws.
			var previous = RenderTexture.active;
			var fog = RenderSettings.fog;
			try
			{
				RenderSettings.fog = false;
				_root.SetActive(true);
				_camera.Render();
			}
			finally
			{
				_root.SetActive(false);
				RenderSettings.fog = fog;
				RenderTexture.active = previous;
			}
		}

		private void Release()
		{
			if (_camera != null)
			{
				// The camera lets go of the texture before it is released and destroyed.
				_camera.targetTexture = null;
			}
			if (_texture != null)
			{
				_texture.Release();
				UnityEngine.Object.Destroy(_texture);
			}
			_texture = null;
		}

		public void Dispose()
		{
			// Repeat calls do nothing, and after disposal Render returns early.
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_geometry?.Dispose();
			_geometry = null;
			Release();
			if (_root != null)
			{
				UnityEngine.Object.Destroy(_root);
			}
		}
	}
}
