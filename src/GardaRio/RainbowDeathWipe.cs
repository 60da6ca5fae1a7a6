/*
 * Draws a screen wipe of twelve rainbow wedges fanning out from the screen centre, plus light rays
 * crossing it. Update advances each wedge's progress and a shared rotation. Render rebuilds one
 * vertex array from local coordinates every frame and draws it as triangles. Wiping out, the
 * wedges grow in at staggered times. Wiping in, every wedge is full size and instead fades while
 * swelling slightly, and the rays flash.
 */
using static Celeste.ScreenWipe;
using static Monocle.Ease;
using static Monocle.Calc;
using static Monocle.Engine;
using Monocle;
using System;
using System.Linq;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Celeste.Mod.Entities;

namespace Celeste.Mod.GardaRio;

[CustomWipe("GardaRio/RainbowDeathWipe")]
public class RainbowDeathWipe : ScreenWipe {
	private const float beam_radius = 1110f;
	private const int beam_count = 12;
	private const float beam_angle_span = MathHelper.TwoPi / beam_count;
	private const int beam_slices = 7;
	/// <summary>
	/// Eleven rings from centre to edge. colors is indexed by ring, so this count must not exceed
	/// the eleven entries in colors.
	/// </summary>
	private const int beam_layers = beam_slices + 2 + 2;
	/// <summary>
	/// Six vertices per cell, times six angular cells and eleven rings, gives 396 per wedge. The
	/// array below holds 12 × 396 plus 36 for the ray quads, 4788 in all.
	/// </summary>
	private const int verts_per_beam = 6 * (beam_slices - 1) * beam_layers;

	private const int lightray_count = 12;
	private const float lightray_width = 8f;

	private static Color lightray_color => Color.White * 0.25f;

	private static Color[] colors = new Color[] {
		HexToColor("E0E0BF"),
		HexToColor("D8D78F"),
		HexToColor("CAD100"),
		HexToColor("D27203"),
		HexToColor("E72814"),
		HexToColor("E32FD8"),
		HexToColor("4267DE"),
		HexToColor("00C13A"),
		HexToColor("CAD100"),
		HexToColor("D27203"),
		HexToColor("E72814"),
	};

	public struct Beam {
		public float Angle;
		public float Percent;
	}
   private float angle_offset = 0;

   private Beam[] beams = new Beam[beam_count];

	private VertexPositionColor[] verts = new VertexPositionColor[(beam_count * verts_per_beam) + (lightray_count / 2 * 6)];
	public RainbowDeathWipe(Scene scene, bool wipeIn, Action onComplete = null)
		: base(scene, wipeIn, onComplete) {
		for (int i = 0; i < beam_count; i++) {
			// Wiping out, even wedges start at -i/24 and odd ones at -(i+12)/24. For example,
			// wedge 2 starts near -0.083 and wedge 1 near -0.54, so the odd set appears later.
			// Negative progress keeps a wedge at zero scale.
			beams[i] = new Beam() {
				Angle = beam_angle_span * i,
				Percent = wipeIn ? 1f : i % 2 == 0 ? -(i / (float)beam_count) / 2f : -((i + beam_count) / (float)beam_count) / 2f
			};
		}
	}

	/// <summary>
	/// Writes one wedge where index points and advances index past it, so consecutive calls pack
	/// wedges back to back.
	/// </summary>
	public void DrawBeam(ref int index, Beam beam) {
		int originalIndex = index;
		// Drawing the beam itself
		for (int layer = 0; layer < beam_layers; layer++) {
			float layerInnerRadius = (layer / (float)beam_layers) * beam_radius;
			float layerOuterRadius = ((layer + 1) / (float)beam_layers) * beam_radius;
			Color color = colors[layer];

			if (WipeIn) {
				color *= SineIn(1f - Percent);
			}

			for (int slice = 0; slice < beam_slices - 1; slice++) {
				float innerAngle = (beam_angle_span * (slice / (float)(beam_slices - 1))) - (beam_angle_span / 2);
				float outerAngle = (beam_angle_span * ((slice + 1) / (float)(beam_slices - 1))) - (beam_angle_span / 2);

				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(innerAngle, layerInnerRadius), 0), color);
				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(innerAngle, layerOuterRadius), 0), color);
				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(outerAngle, layerOuterRadius), 0), color);

				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(outerAngle, layerOuterRadius), 0), color);
				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(outerAngle, layerInnerRadius), 0), color);
				verts[index++] = new VertexPositionColor(new Vector3(AngleToVector(innerAngle, layerInnerRadius), 0), color);
			}
		}

		// Wiping in, scale goes from 1 to 1.25 with the wipe's own Percent. Wiping out, a wedge at
		// progress 0.5 is SineOut(0.5), about 0.71 of full size.
		float beamScale = WipeIn ? 1f + (0.25f * SineOut(Percent)) : SineOut(MathF.Max(beam.Percent, 0f));

		// Positions are rewritten from local coordinates every frame, so this transform never
		// compounds. XNA's row-vector order applies rotation, then scale, then the move to screen
		// centre.
		for (int i = originalIndex; i < originalIndex + verts_per_beam; i++) {
			verts[i].Position = Vector3.Transform(verts[i].Position,
				Matrix.CreateRotationZ(beam.Angle + angle_offset)
				* Matrix.CreateScale(beamScale)
				* Matrix.CreateTranslation(new Vector3(Engine.Width / 2, Engine.Height / 2, 0)));
		}
	}

	public override void Render(Scene scene) {
		base.Render(scene);

		int firstIndex = 0;

		// Drawing the beams
		for (int i = 0; i < beam_count; i++) {
			DrawBeam(ref firstIndex, beams[i]);
		}

		// YoYo makes the brightness peak at Percent 0.5 and fall to zero at both ends. Wiping out,
		// the rays are transparent.
		Color lightRayFadeColor = WipeIn ? lightray_color * (Percent < 0.5f ? ExpoOut(YoYo(Percent)) : SineOut(YoYo(Percent))) : Color.Transparent;

		// Drawing the light rays from the center of the screen
		for (int i = 0; i < lightray_count / 2; i++) {
			// Each quad spans the full diameter, so six quads in 30° steps from 0° to 150° show
			// twelve ray directions.
			int previousIndex = firstIndex;
			verts[firstIndex++] = new VertexPositionColor(new Vector3(-lightray_width / 2f, -beam_radius, 0), lightRayFadeColor);
			verts[firstIndex++] = new VertexPositionColor(new Vector3(lightray_width / 2f, -beam_radius, 0), lightRayFadeColor);
			verts[firstIndex++] = new VertexPositionColor(new Vector3(-lightray_width / 2f, beam_radius, 0), lightRayFadeColor);

			verts[firstIndex++] = new VertexPositionColor(new Vector3(-lightray_width / 2f, beam_radius, 0), lightRayFadeColor);
			verts[firstIndex++] = new VertexPositionColor(new Vector3(lightray_width / 2f, beam_radius, 0), lightRayFadeColor);
			verts[firstIndex++] = new VertexPositionColor(new Vector3(lightray_width / 2f, -beam_radius, 0), lightRayFadeColor);

			for (int j = previousIndex; j < firstIndex; j++) {
				// Rays turn 2.2 times as fast as the wedges.
				verts[j].Position = Vector3.Transform(verts[j].Position,
					Matrix.CreateRotationZ((i / (float)lightray_count) * MathHelper.TwoPi + (angle_offset * 2.2f))
					* Matrix.CreateTranslation(new Vector3(Engine.Width / 2, Engine.Height / 2, 0)));
			}
		}

		DrawPrimitives(verts);
	}

	public override void Update(Scene scene) {
		base.Update(scene);

		for (int i = 0; i < beam_count; i++) {
			// Progress moves at twice the wipe rate on unscaled time. A wedge starting at 0
			// reaches full size after half of Duration.
			beams[i].Percent = Approach(beams[i].Percent, 1f, RawDeltaTime / Duration * 2f);
		}

		// The shared rotation grows by one radian over each Duration.
		angle_offset += DeltaTime / Duration;

	}
}
