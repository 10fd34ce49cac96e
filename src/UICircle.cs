/*
 * Draws a UI disc or ring sector as one quad per degree, swept across fillPercent of a full turn.
 * SetPercent marks vertices dirty so OnPopulateMesh rebuilds the mesh; Update clamps the thickness
 * to half the rect width, also in edit mode.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class UICircle : Graphic {
	[Range(0,100)]
	public int fillPercent;
	public bool fill = true;
	public int thikness = 5;

	public void SetPercent(int percent)
	{
		fillPercent = percent;
		this.SetVerticesDirty();
	}

	void Update()
	{
		thikness = (int)Mathf.Clamp (thikness, 0, rectTransform.rect.width / 2);
	}
	protected override void OnPopulateMesh(VertexHelper vh) {
		// With pivot x 0.5 and width 100, outer is -50, so the sweep starts at the rect's left
		// edge.
		float outer = -rectTransform.pivot.x * rectTransform.rect.width;
		float inner = -rectTransform.pivot.x * rectTransform.rect.width + thikness;

		vh.Clear();

		UIVertex vert = UIVertex.simpleVert;

		Vector2 vPosOuter = Vector2.zero;
		Vector2 vPosInner = Vector2.zero;

		float newPercent = fillPercent / 100f;

		// 361 steps cover 0 to 360 degrees; 50 percent gives (int)180.5 = 180 quads.
		int iLoop = (int)(361 * newPercent);
		for (int i = 0; i < iLoop; i++) {
			UIVertex[] quad = new UIVertex[4];
			
			float rad = Mathf.Deg2Rad * i;
			float c = Mathf.Cos (rad);
			float s = Mathf.Sin (rad);
			
			vert.color = color;
			
			vert.position = vPosOuter;
			quad[0] = vert;
			vPosOuter = new Vector2 (outer * c, outer * s);
			vert.position = vPosOuter;
			quad[1] = vert;
			
			if (fill) {
				vert.position = Vector2.zero;
				quad[2] = vert;
				quad[3] = vert;
			} else {
				vert.position = new Vector2 (inner * c, inner * s);
				quad[2] = vert;
				vert.position = vPosInner;
				quad[3] = vert;
				vPosInner = new Vector2 (inner * c, inner * s);
			}
			
			vh.AddUIVertexQuad(quad);
		}
	}
}
