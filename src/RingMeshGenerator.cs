/*
 * Builds a flat ring mesh in the XZ plane when the object starts, from Slice points on an inner
 * and an outer circle. The inner points take vertex indices 0 to Slice-1 and the outer points
 * Slice to 2*Slice-1. Each step adds two quads of triangles, and a MeshCollider is added after the
 * mesh is assigned.
 */
using UnityEngine;

public class RingMeshGenerator : MonoBehaviour
{
	public float RingInnerRadius = 1.0f;
	public float RingOutterRadius = 2.0f;
	public int Slice = 24;


	void Start ()
	{
		Vector3[] verticeList1 = new Vector3[Slice];
		Vector3[] verticeList2 = new Vector3[Slice];
		int cnt = 0;
		for (int i = 0; i < Slice; i++) {
			// The angle step is 2π/(Slice-1), so point Slice-1 lands at 2π on top of point 0: with
			// Slice 24, point 23 equals point 0.
			verticeList1 [i] = new Vector3 (RingInnerRadius * Mathf.Cos (i * Mathf.PI * 2 / (Slice - 1)), 0, RingInnerRadius * Mathf.Sin (i * Mathf.PI * 2 / (Slice - 1)));
			verticeList2 [i] = new Vector3 (RingOutterRadius * Mathf.Cos (i * Mathf.PI * 2 / (Slice - 1)), 0, RingOutterRadius * Mathf.Sin (i * Mathf.PI * 2 / (Slice - 1)));
		}
		Mesh mesh = gameObject.GetComponent<MeshFilter>().mesh;
		mesh.Clear ();
		Vector3[] vertices = new Vector3[Slice*2]; 
		for (int i = 0; i < Slice; i++) {
			vertices [i + 0 * Slice] = verticeList1 [i];
			vertices [i + 1 * Slice] = verticeList2 [i];
		}
		
		// Twelve indices per slice: one quad in each winding order.
		int[] triangles = new int[Slice * 2 * 3 * 2];
		cnt = 0;
		for (int i = 0; i < Slice; i++) {
					triangles [cnt++] = i;
					triangles [cnt++] = (i + 1) % vertices.Length; 
					triangles [cnt++] = (i + 1 + Slice) % vertices.Length;

					triangles [cnt++] = (i + 1 + Slice) % vertices.Length;
					triangles [cnt++] = (i + Slice) % vertices.Length; 
					triangles [cnt++] = i;

					// These two triangles repeat the first two in reverse winding, so the ring
					// shows from above and below.
					triangles [cnt++] = (i + 1 + Slice) % vertices.Length;
					triangles [cnt++] = (i + 1) % vertices.Length;
					triangles [cnt++] = i;

					triangles [cnt++] = i;
					triangles [cnt++] = (i + Slice) % vertices.Length; 
					triangles [cnt++] = (i + 1 + Slice) % vertices.Length;

		}
		
		mesh.vertices = vertices;
		mesh.triangles = triangles;
		mesh.RecalculateBounds ();
		// Added after the mesh is assigned, so the collider takes its shape from the finished
		// ring.
		gameObject.AddComponent<MeshCollider> ();
	}
}
