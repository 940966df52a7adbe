/*
 * Turns a content-pipeline model into a drawable object. LoadContent loads the model. When no
 * meshes were supplied, it reads each mesh's vertex buffer back to build the default bounding box,
 * takes each part's material from its tag, and optionally keeps vertices and indices in Mesh
 * records; it then loads every material. Draw walks the loaded model's meshes in the same order as
 * the Meshes list, sets world parameters, picks a technique, and draws each part with either its
 * material's effect or a caller-supplied effect. Mesh and Triangle expose the kept geometry on the
 * CPU, and Triangle.Intersects tests a ray against one face.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Components;
using PrineTia.Framework.Design;
using PrineTia.Framework.Graphics.Materials;

namespace PrineTia.Framework.Graphics
{
	/// <summary>
	/// Represents a renderable, static 3D graphical model.
	/// </summary>
	[XmlSerializable]
	[DisplayName("Model")]
	[Processor("ModelXProcessor")]
	public class ModelX : ObjectX
	{
		#region Model XMLSerializable Structures
		/// <summary>
		/// Represents a single vertex in a model.
		/// </summary>
		[XmlSerializable]
		public struct Vertex
		{
			/// <summary>
			/// The location of the vertex in local (model) space.
			/// </summary>
			public Vector3 Position;

			/// <summary>
			/// The direction normal to the primitive surface.
			/// </summary>
			public Vector3 Normal;

			/// <summary>
			/// The texture coordinate that the vertex corresponds to.
			/// </summary>
			public Vector2 TextureCoordinate;

			/// <summary>
			/// The direction tangent to the vertex normal.
			/// </summary>
			public Vector3 Tangent;

			/// <summary>
			/// The direction that is perpendicular to both the tangent and normal.  Equivalent to a cross product between normal and tangent.
			/// </summary>
			public Vector3 Binormal;

			/// <summary>
			/// Creates a new vertex.
			/// </summary>
			/// <param name="position">The location of the vertex in local (model) space.</param>
			/// <param name="normal">The direction normal to the primitive surface.</param>
			/// <param name="textureCoordinate">The texture coordinate that the vertex corresponds to.</param>
			/// <param name="tangent">The direction tangent to the vertex normal.</param>
			/// <param name="binormal">The direction that is perpendicular to both the tangent and normal.  Equivalent to a cross product between normal and tangent.</param>
			public Vertex(Vector3 position, Vector3 normal, Vector2 textureCoordinate, Vector3 tangent,
				Vector3 binormal)
			{
				Position = position;
				Normal = normal;
				TextureCoordinate = textureCoordinate;
				Tangent = tangent;
				Binormal = binormal;
			}

			/// <summary>
			/// The size of this vertex, in bytes.  A <i>byte</i> is defined as 8 bits.
			/// </summary>
			public static int SizeInBytes
			{
				// 14 floats of 4 bytes each gives 56 bytes. The VertexElements table below uses
				// the matching offsets 0, 12, 24, 32 and 44 for position, normal, texture
				// coordinate, tangent and binormal, so this struct can be read straight out of a
				// vertex buffer laid out in that order.
				get { return sizeof (float)*(3 + 3 + 2 + 3 + 3); }
			}

			/// <summary>
			/// Determines if two vertices are equal by comparing their components.
			/// </summary>
			/// <param name="a">The first vertex.</param>
			/// <param name="b">The second vertex.</param>
			/// <returns>True if the vertices are equal, false otherwise.</returns>
			public static bool operator ==(Vertex a, Vertex b)
			{
				// Equality compares every component; this operator is what Mesh.GetTriangles uses
				// to match a vertex against triangle corners.
				return a.Position == b.Position && a.Normal == b.Normal &&
				       a.TextureCoordinate == b.TextureCoordinate && a.Tangent == b.Tangent &&
				       a.Binormal == b.Binormal;
			}

			/// <summary>
			/// Determines if two vertices are not equal by comparing their components.
			/// </summary>
			/// <param name="a">The first vertex.</param>
			/// <param name="b">The second vertex.</param>
			/// <returns>True if the vertices are not equal, false otherwise.</returns>
			public static bool operator !=(Vertex a, Vertex b)
			{
				// Defined as the exact negation of ==, so == and != never
				// disagree.
				return !(a == b);
			}

			/// <summary>
			/// Determines if the specified object is a vertex equal to this one.
			/// </summary>
			/// <param name="obj">The object to compare with.</param>
			/// <returns>True if the object is an equal vertex, false otherwise.</returns>
			public override bool Equals(object obj)
			{
				// Objects that are not a Vertex, including null, are never equal; otherwise the
				// component-wise == decides.
				return obj is Vertex && this == (Vertex) obj;
			}

			/// <summary>
			/// Gets a hash code combining all of the vertex's components.
			/// </summary>
			/// <returns>The hash code of the vertex.</returns>
			public override int GetHashCode()
			{
				// Bitwise OR of the five component hashes, taken in field order.
				return Position.GetHashCode() | Normal.GetHashCode() | TextureCoordinate.GetHashCode() |
				       Tangent.GetHashCode() | Binormal.GetHashCode();
			}

			/// <summary>
			/// The description of this vertex to a graphics device.
			/// </summary>
			public static readonly VertexElement[] VertexElements = new VertexElement[]
			                                                        {
			                                                        	new VertexElement(0,
			                                                        	                  0,
			                                                        	                  VertexElementFormat.Vector3,
			                                                        	                  VertexElementMethod.Default,
			                                                        	                  VertexElementUsage.Position,
			                                                        	                  0),
			                                                        	new VertexElement(0, sizeof (float)*3,
			                                                        	                  VertexElementFormat.Vector3,
			                                                        	                  VertexElementMethod.Default,
			                                                        	                  VertexElementUsage.Normal,
			                                                        	                  0),
			                                                        	new VertexElement(0, sizeof (float)*(3 + 3),
			                                                        	                  VertexElementFormat.Vector2,
			                                                        	                  VertexElementMethod.Default,
			                                                        	                  VertexElementUsage.TextureCoordinate
			                                                        	                  ,
			                                                        	                  0),
			                                                        	new VertexElement(0, sizeof (float)*(3 + 3 + 2),
			                                                        	                  VertexElementFormat.Vector3,
			                                                        	                  VertexElementMethod.Default,
			                                                        	                  VertexElementUsage.Tangent, 0),
			                                                        	new VertexElement(0, sizeof (float)*(3 + 3 + 2 + 3),
			                                                        	                  VertexElementFormat.Vector3,
			                                                        	                  VertexElementMethod.Default,
			                                                        	                  VertexElementUsage.Binormal, 0),
			                                                        };
		}

		/// <summary>
		/// Represents a set of primitives in the model sharing common materials.
		/// </summary>
		[XmlSerializable]
		public class Mesh
		{
			/// <summary>
			/// The name of this mesh.
			/// </summary>
			public string Name;

			/// <summary>
			/// A collection of materials which are applied to the subsets of this mesh.
			/// </summary>
			public Material[] Materials;

			/// <summary>
			/// The vertices which belong to the mesh.
			/// </summary>
			public Vertex[] Vertices;

			/// <summary>
			/// The indices of the <see cref="Vertices" /> which make up the faces, or
			/// primitives, of the mesh.
			/// </summary>
			public int[] Indices;

			/// <summary>
			/// If true, the mesh will be rendered.
			/// </summary>
			public bool IsVisible;

			/// <summary>
			/// Gets the number of <see cref="Indices" /> which correspond to
			/// a triangle (a primitive in the mesh).
			/// </summary>
			[XmlIgnore]
			[Browsable(false)]
			public int TriangleCount
			{
				// Counts whole triangles only: 300 indices give 100 triangles, and one or two
				// leftover indices are ignored. It returns 0 when vertex data was not kept and
				// Indices is null.
				get
				{
					if (Indices == null)
						return 0;

					return Indices.Length/3;
				}
			}

			/// <summary>
			/// Creates a new, uninitialized mesh.
			/// </summary>
			public Mesh()
			{
			}

			/// <summary>
			/// Creates a new mesh.
			/// </summary>
			/// <param name="name">The name of the mesh.</param>
			/// <param name="materials">A collection of materials which are applied to the subsets of
			/// this mesh.</param>
			/// <param name="vertices">The vertices which belong to the mesh.</param>
			/// <param name="indices">The indices of the <paramref name="vertices" /> which make up the faces, or
			/// primitives, of the mesh.</param>
			/// <param name="isVisible">If true, the mesh will be rendered.</param>
			public Mesh(string name, Material[] materials, Vertex[] vertices, int[] indices, bool isVisible)
			{
				// Stores the array references as given, without copying; vertices and indices are
				// null when LoadContent was told not to keep vertex data.
				Name = name;
				Materials = materials;
				Vertices = vertices;
				Indices = indices;
				IsVisible = isVisible;
			}

			/// <summary>
			/// Gets the specified triangle in the mesh.
			/// </summary>
			/// <param name="triangleIndex">The index of the <see cref="Indices" /> which are included in
			/// the triangle.</param>
			/// <returns>The <see cref="Triangle" /> found at the <paramref name="triangleIndex" />.</returns>
			public Triangle GetTriangle(int triangleIndex)
			{
				// Triangle i reads indices 3i, 3i+1 and 3i+2, so triangle 2 uses Indices[6],
				// Indices[7] and Indices[8]. triangleIndex must be below TriangleCount and
				// Vertices must be loaded, or the array access throws.
				return new Triangle(Vertices[Indices[triangleIndex*3]],
				                    Vertices[Indices[triangleIndex*3 + 1]],
				                    Vertices[Indices[triangleIndex*3 + 2]]);
			}

			/// <summary>
			/// Gets all of the triangles which are formed with the specified vertex.
			/// </summary>
			/// <param name="vertex">The vertex which the triangles are formed with.</param>
			/// <returns>An array of <see cref="Triangle" /> structures that make up this mesh.</returns>
			public Triangle[] GetTriangles(Vertex vertex)
			{
				// Scans every triangle in index order, so the cost grows with TriangleCount and
				// the result keeps mesh order. An empty array comes back when nothing matches or
				// no indices are loaded.
				var triangles = new List<Triangle>();

				for (int i = 0; i < TriangleCount; i++)
				{
					// Each triangle is rebuilt from the index buffer, plane included, before its
					// corners are compared with the component-wise ==.
					Triangle triangle = GetTriangle(i);

					// If the A, B, or C vertex contains our vertex
					if (vertex == triangle.VertexA || vertex == triangle.VertexB || vertex == triangle.VertexC)
						triangles.Add(triangle);
				}

				return triangles.ToArray();
			}
		}

		/// <summary>
		/// Represents a structure containing three vertices that make up a triangular
		/// face in a mesh.
		/// </summary>
		public struct Triangle
		{
			/// <summary>
			/// The first vertex in the triangle.
			/// </summary>
			public readonly Vertex VertexA;

			/// <summary>
			/// The second vertex in the triangle.
			/// </summary>
			public readonly Vertex VertexB;

			/// <summary>
			/// The third vertex in the triangle.
			/// </summary>
			public readonly Vertex VertexC;

			/// <summary>
			/// The plane formed by the three vertices.
			/// </summary>
			public readonly Plane Plane;

			/// <summary>
			/// Creates a new structure with the specified triangle vertices.
			/// </summary>
			/// <param name="vertexA">The first vertex in the triangle.</param>
			/// <param name="vertexB">The second vertex in the triangle.</param>
			/// <param name="vertexC">The third vertex in the triangle.</param>
			public Triangle(Vertex vertexA, Vertex vertexB, Vertex vertexC)
			{
				VertexA = vertexA;
				VertexB = vertexB;
				VertexC = vertexC;
				// The plane is built from positions in A, B, C order, so the winding of the three
				// vertices decides which way its normal faces.
				Plane = new Plane(vertexA.Position, vertexB.Position, vertexC.Position);
			}

			#region Intersection Test
			/// <summary>
			/// Determines if a ray has hit the triangle.
			/// </summary>
			/// <param name="ray">The ray to test against the triangle.</param>
			/// <param name="point">When this method returns, the point at which the ray hit
			/// the triangle.</param>
			/// <param name="coordinates">When this method returns, the barycentric coordiantes
			/// of the point on the triangle.</param>
			/// <returns>True if the ray hit the triangle, false otherwise.</returns>
			public bool Intersects(Ray ray, out Vector3 point, out BarycentricCoordinates coordinates)
			{
				// The out values are set first, so every early return leaves point at zero and the
				// coordinates at all zeros.
				point = Vector3.Zero;
				coordinates = new BarycentricCoordinates();

				// Solves p + t·d = a + β(b − a) + γ(c − a) for β, γ and t by Cramer's rule.
				// Rearranged, this is a − p = β(a − b) + γ(a − c) + t·d, a 3×3 system whose
				// columns are a − b, a − c and d.
				Vector3 a = VertexA.Position;
				Vector3 b = VertexB.Position;
				Vector3 c = VertexC.Position;

				Vector3 p = ray.Position;
				Vector3 d = ray.Direction;

				// The coefficient matrix, padded to 4×4 with a unit corner so its determinant
				// equals that of the 3×3 system.
				var matrix1 = new Matrix(a.X - b.X, a.X - c.X, d.X, 0,
				                         a.Y - b.Y, a.Y - c.Y, d.Y, 0,
				                         a.Z - b.Z, a.Z - c.Z, d.Z, 0,
				                         0, 0, 0, 1);

				// First column replaced by a − p; its determinant divided by determinant1 is beta.
				var matrix2 = new Matrix(a.X - p.X, a.X - c.X, d.X, 0,
				                         a.Y - p.Y, a.Y - c.Y, d.Y, 0,
				                         a.Z - p.Z, a.Z - c.Z, d.Z, 0,
				                         0, 0, 0, 1);

				// Second column replaced by a − p; its determinant divided by determinant1 is
				// gamma.
				var matrix3 = new Matrix(a.X - b.X, a.X - p.X, d.X, 0,
				                         a.Y - b.Y, a.Y - p.Y, d.Y, 0,
				                         a.Z - b.Z, a.Z - p.Z, d.Z, 0,
				                         0, 0, 0, 1);

				// Third column replaced by a − p; its determinant divided by determinant1 is t,
				// the distance along the ray measured in multiples of d.
				var matrix4 = new Matrix(a.X - b.X, a.X - c.X, a.X - p.X, 0,
				                         a.Y - b.Y, a.Y - c.Y, a.Y - p.Y, 0,
				                         a.Z - b.Z, a.Z - c.Z, a.Z - p.Z, 0,
				                         0, 0, 0, 1);

				// A near-zero determinant means the three columns are nearly dependent, which
				// happens when d lies in the triangle's plane or the triangle is degenerate; the
				// divisions below would blow up, so the test stops here.
				float determinant1 = matrix1.Determinant();

				// If the determinant is 0, the ray and triangle are parallel
				if (Math.Abs(determinant1) <= 1e-06f)
					return false;

				// Beta
				float determinant2 = matrix2.Determinant();
				// Example: a = (0,0,0), b = (1,0,0), c = (0,1,0), and a ray from (0.25,0.25,1)
				// with d = (0,0,−1). Then determinant1 is −1 and determinant2 is −0.25, so beta =
				// 0.25.
				float beta = determinant2/determinant1;

				// Gamma
				float determinant3 = matrix3.Determinant();
				// In the same example determinant3 is −0.25, so gamma = 0.25 and alpha comes out
				// as 0.5.
				float gamma = determinant3/determinant1;

				// Alpha
				float alpha = (1 - (beta + gamma));

				// Distance
				float determinant4 = matrix4.Determinant();
				// In the example determinant4 is −1, so distance = 1, one length of d from the ray
				// origin.
				float distance = determinant4/determinant1;

				// A hit behind the ray's origin does not count.
				if (distance < 0)
					return false;


				// Each weight may stray 1e-05 outside [0, 1], so rays landing exactly on an edge
				// or corner still count despite float rounding.
				if (alpha >= -1e-05f && alpha <= 1.00001f &&
				    beta >= -1e-05f && beta <= 1.00001f &&
				    gamma >= -1e-05f && gamma <= 1.00001f)
				{
					// The hit point is taken from the ray, not from the weights; in the example it
					// is (0.25, 0.25, 0).
					point = p + d*distance;
					coordinates = new BarycentricCoordinates(alpha, beta, gamma);
					return true;
				}

				// Reached when the ray's line meets the triangle's plane outside the three edges.
				return false;
			}
			#endregion
		}

		/// <summary>
		/// Represents a set of coordinates in barycentric space.
		/// </summary>
		/// <remarks>
		/// Alpha + Beta + Gamma will always be less than or equal to 1.
		/// </remarks>
		public struct BarycentricCoordinates
		{
			/// <summary>
			/// The amount of influence the A vertex has over the vertex region containing a point.
			/// </summary>
			public readonly float Alpha;

			/// <summary>
			/// The amount of influence the B vertex has over the vertex region containing a point.
			/// </summary>
			public readonly float Beta;

			/// <summary>
			/// The amount of influence the C vertex has over the vertex region containing a point.
			/// </summary>
			public readonly float Gamma;

			/// <summary>
			/// Creates a new set of barycentric coordinates.
			/// </summary>
			/// <param name="alpha">The amount of influence the A vertex has over the vertex region containing a point.</param>
			/// <param name="beta">The amount of influence the B vertex has over the vertex region containing a point.</param>
			/// <param name="gamma">The amount of influence the C vertex has over the vertex region containing a point.</param>
			public BarycentricCoordinates(float alpha, float beta, float gamma)
			{
				// Intersects computes alpha as 1 − (beta + gamma), so the weights it produces sum
				// to one up to rounding.
				Alpha = alpha;
				Beta = beta;
				Gamma = gamma;
			}
		}
		#endregion

		/// <summary>
		/// The content-pipeline model, null until LoadContent runs and shared with copies made by
		/// the copy constructor.
		/// </summary>
		private Model _model;
		/// <summary>
		/// Holds one entry per model mesh, in the loaded model's mesh order, because Draw indexes
		/// both with the same counter.
		/// </summary>
		private List<Mesh> _meshes = new List<Mesh>();
		/// <summary>
		/// Read only in the material-effect branch of Draw; a custom effect passed to Draw never
		/// gets blending from this flag.
		/// </summary>
		private bool _isAlphaBlendingNeeded;
		/// <summary>
		/// Read only inside LoadContent, so it must be set before that call to take effect.
		/// </summary>
		private bool _isVertexDataLoaded;

		#region Model Properties
		/// <summary>
		/// The model which will be rendered.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		protected Model Model
		{
			get { return _model; }
		}

		/// <summary>
		/// A set of meshes in the model, including materials but no vertex data.
		/// </summary>
		[Browsable(false)]
		public List<Mesh> Meshes
		{
			// Assigning a non-empty list before LoadContent makes LoadContent skip reading
			// geometry and materials from the model.
			get { return _meshes; }
			set { _meshes = value; }
		}

		/// <summary>
		/// Gets or sets if alpha blending should be turned on before the model is rendered.
		/// </summary>
		[Description("If true, alpha blending will be enabled when the model is drawn.")]
		[Category("Model")]
		[DisplayName("Alpha-Blend")]
		public bool IsAlphaBlendingNeeded
		{
			get { return _isAlphaBlendingNeeded; }
			set { _isAlphaBlendingNeeded = value; }
		}

		/// <summary>
		/// If true, <see cref="Meshes" />'s materials have vertex data.  This is loaded directly from the 3D model.  If this
		/// value is false, <see cref="Meshes" />'s materials' <see cref="Mesh.Vertices" /> and <see cref="Mesh.Indices" />
		/// will be null.  Memory usage will decrease for objects that are not needing vertex data.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public bool IsVertexDataLoaded
		{
			get { return _isVertexDataLoaded; }
			set { _isVertexDataLoaded = value; }
		}
		#endregion

		/// <summary>
		/// Creates a new model.
		/// </summary>
		public ModelX()
		{
			// Models cast shadows unless told otherwise.
			IsShadowCasting = true;
		}

		/// <summary>
		/// Creates a new model by reading it from the specified content manager content.
		/// </summary>
		/// <param name="modelName">The name of the model to create, as it appears in
		/// the content project or processor input.</param>
		public ModelX(string modelName)
			: base(modelName)
		{
			IsShadowCasting = true;
		}

		/// <summary>
		/// Creates a new model from an existing model.
		/// </summary>
		/// <param name="modelX">The model to create the new model from.</param>
		public ModelX(ModelX modelX)
			: base(modelX)
		{
			// The model, mesh list and materials are shared by reference, not copied, so hiding a
			// mesh or changing a material in one copy also affects the other.
			_model = modelX._model;
			_meshes = modelX._meshes;
			_isAlphaBlendingNeeded = modelX._isAlphaBlendingNeeded;
			_isVertexDataLoaded = modelX._isVertexDataLoaded;
		}

		/// <summary>
		/// Loads the object's content from the content manager.
		/// </summary>
		/// <param name="device">The graphics device that the object will be rendered on.</param>
		/// <param name="content">The content manager to load the content from.</param>
		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			// The base object loads its own content before the model is read.
			base.LoadContent(device, content);

			// Any failure while reading the model is rethrown with the content name, with the
			// original kept as the inner exception. Material loading further down sits outside
			// this wrapper.
			try
			{
				// A non-empty list means meshes were supplied before loading. In that case the
				// geometry pass is skipped, DefaultBoundingBox keeps its existing value, and
				// DefaultSize is derived from it. With an empty list, each mesh's box grows the
				// default box.
				bool isMeshesEmpty = _meshes.Count == 0;
				// Marks that the first mesh's box must replace, not merge with, whatever
				// DefaultBoundingBox already held.
				bool isFirstBoundingBox = true;

				// Load the model
				_model = content.Load<Model>(ContentName);
				
				// If we loaded the model file, we need to read in the materials.  If we are
				// loading a .xmdl, the materials are already loaded.
				if (isMeshesEmpty)
				{
					// The order of meshes here sets the order of the Meshes list, which Draw
					// relies on.
					foreach (ModelMesh mesh in _model.Meshes)
					{
						// Load the vertices out of the graphics card
						var vertices = new Vertex[mesh.VertexBuffer.SizeInBytes/Vertex.SizeInBytes];
						// The element count assumes the buffer uses the 56-byte Vertex layout: a
						// 5600-byte buffer gives 100 vertices.
						mesh.VertexBuffer.GetData(vertices);

						// Copy them to a new array
						var vertexPositions = new Vector3[vertices.Length];
						// Only the positions feed the bounding box.
						for (int i = 0; i < vertices.Length; i++)
							vertexPositions[i] = vertices[i].Position;

						if (isFirstBoundingBox)
						{
							DefaultBoundingBox = BoundingBox.CreateFromPoints(vertexPositions);
							isFirstBoundingBox = false;
						}
						else
							DefaultBoundingBox = BoundingBox.CreateMerged(DefaultBoundingBox,
							                                              BoundingBox.CreateFromPoints(vertexPositions));

						// Get the materials from the mesh
						var materials = new Material[mesh.MeshParts.Count];
						// One material per mesh part, in part order, so Draw can pair part j with
						// Materials[j].
						for (int i = 0; i < mesh.MeshParts.Count; i++)
						{
							// Set the material
							materials[i] = mesh.MeshParts[i].Tag as Material;

							// Takes the folder part of the content name, up to and including the
							// last backslash: Models\Ship gives Models\.
							string contentFolderName = ContentName.Substring(0, ContentName.LastIndexOf("\\") + 1);

							if (materials[i] is PhongMaterial)
							{
								var material = materials[i] as PhongMaterial;

								// Strips any existing copy of the folder and then prefixes it
								// once, so both wood and Models\wood become Models\wood; an empty
								// name is left alone.
								if (material.DiffuseTextureName != string.Empty)
									material.DiffuseTextureName = contentFolderName +
																  (contentFolderName.Length > 0 ? material.DiffuseTextureName.Replace(contentFolderName,
																									  "") : material.DiffuseTextureName);
							}
							// A separate if rather than else-if, so a material that matches both
							// types gets both texture names adjusted.
							if (materials[i] is NormalMapMaterial)
							{
								var material = materials[i] as NormalMapMaterial;

								if (material.NormalTextureName != string.Empty)
									material.NormalTextureName = contentFolderName +
																  (contentFolderName.Length > 0 ? material.NormalTextureName.Replace(contentFolderName,
																									  "") : material.NormalTextureName);
							}
						}

						// Without vertex data the mesh keeps only its name and materials; Vertices
						// and Indices stay null and TriangleCount reports zero.
						if (_isVertexDataLoaded)
						{
							int[] indices;

							// Determine the type of indices
							switch (mesh.IndexBuffer.IndexElementSize)
							{
								case IndexElementSize.SixteenBits:
									// Get the indices
									var shortIndices = new short[mesh.IndexBuffer.SizeInBytes/2];
									// 16-bit buffers hold two bytes per index: 600 bytes give 300
									// indices, or 100 triangles.
									mesh.IndexBuffer.GetData(shortIndices);

									// Convert them to full, volatile integers
									indices = new int[shortIndices.Length];
									// Each index is widened to int, so Mesh always stores a single
									// index type.
									for (int i = 0; i < shortIndices.Length; i++)
										indices[i] = (ushort) shortIndices[i];

									break;
								case IndexElementSize.ThirtyTwoBits:
									// Get the indices
									indices = new int[mesh.IndexBuffer.SizeInBytes/4];
									// 32-bit buffers hold four bytes per index, so a 1200-byte
									// buffer gives 300 indices.
									mesh.IndexBuffer.GetData(indices);
									break;
								default:
									// Any other index size aborts loading; the surrounding catch
									// adds the model's name.
									throw new Exception("The type of index was not recognized.");
							}

							// Add the mesh to the list
							_meshes.Add(new Mesh(mesh.Name, materials, vertices, indices, true));

						}
						else
						{
							// Add the mesh to the list
							_meshes.Add(new Mesh(mesh.Name, materials, null, null, true));
						}
					}
				}

				// Determine the default dimensions
				DefaultSize = DefaultBoundingBox.Max - DefaultBoundingBox.Min;
			}
			catch (Exception e)
			{
				throw new Exception("The model named " + ContentName + " could not be loaded.", e);
			}

			// Go through each mesh
			foreach (Mesh mesh in _meshes)
			{
				// Go through each material in the mesh
				foreach (Material material in mesh.Materials)
				{
					// Every material of every mesh is loaded, including meshes supplied before
					// LoadContent. Draw uses each material's MaterialEffect, so this must have run
					// first.
					material.LoadContent(device, content);
				}
			}
		}
		/// <summary>
		/// Unloads all content for the object.
		/// </summary>
		public override void UnloadContent()
		{
			// Releases material content for every mesh after the base object's content.
			base.UnloadContent();

			// Go through each mesh
			foreach (Mesh mesh in _meshes)
			{
				// Go through each material in the mesh
				foreach (Material material in mesh.Materials)
				{
					material.UnloadContent();
				}
			}
		}

		#region Effect Setup
		/// <summary>
		/// Sets the parameters which are included in the effect for a specific mesh
		/// and part.
		/// </summary>
		/// <param name="effect">The effect which needs to have its parameters set.
		/// If null, it is assumed that it is being setup for the forward shader.</param>
		/// <param name="meshIndex">The index of the model mesh in the model.</param>
		/// <param name="mesh">The model mesh being drawn.</param>
		/// <remarks>
		/// <para>
		/// If the <paramref name="effect" /> is for a forward rendering pass, the technique
		/// is not set - that is done through <see cref="SetTechnique" />.
		/// </para>
		/// </remarks>
		protected virtual void SetEffectParameters(Effect effect, int meshIndex, ModelMesh mesh)
		{
			// If a custom effect is not being used
			if (effect == null)
				EffectManager.World = Transformation;
			else
				effect.Parameters["world"].SetValue(Transformation);
		}

		/// <summary>
		/// Sets the technique which is included in the effect for the current mesh
		/// and part.
		/// </summary>
		/// <param name="effect">The effect which needs to have its technique set.</param>
		/// <param name="meshIndex">The index of the model mesh in the model.</param>
		/// <param name="mesh">The model mesh being drawn.</param>
		/// <remarks>
		/// If the technique is set for a custom effect, the effect's techniques must match those
		/// chosen by <see cref="ObjectX" />.  To avoid this problem, simply override this method.
		/// </remarks>
		protected virtual void SetTechnique(Effect effect, int meshIndex, ModelMesh mesh)
		{
			// Set the technique appropriately
			effect.CurrentTechnique = effect.Techniques["Model"];
		}
		#endregion


		#region Model Rendering
		/// <summary>
		/// Draws the object.
		/// </summary>
		/// <param name="gameTime">Timing information about the current game.</param>
		/// <param name="device">The graphics device that the object will be rendered on.</param>
		/// <param name="effect">The effect that should be used to render the objects.
		/// If it is null, its assumed the model is being rendered using the forward
		/// renderer.</param>
		public override void Draw(GameTime gameTime, GraphicsDevice device, Effect effect)
		{
			// The base draw runs before any mesh of the model is drawn.
			base.Draw(gameTime, device, effect);

			// The loaded model is required because the parts, buffers and vertex declarations come
			// from it, not from Meshes.
			if (_model == null)
				throw new Exception("The model must be loaded before it can be drawn.");

			// Draw each mesh in the model
			for (int i = 0; i < _model.Meshes.Count; i++)
			{
				// i indexes both the loaded model and Meshes, so Meshes must hold at least as many
				// entries, in the same order.
				ModelMesh modelMesh = _model.Meshes[i];

				// A hidden mesh skips both its parameter setup and all of its parts.
				if (Meshes[i].IsVisible)
				{
					// Set the effect's parameters
					SetEffectParameters(effect, i, modelMesh);

					// Go through each part of the mesh
					for (int j = 0; j < modelMesh.MeshParts.Count; j++)
					{
						// Get the part
						ModelMeshPart part = modelMesh.MeshParts[j];

						// Get the material
						Material material = _meshes[i].Materials[j];

						// If we're not using a custom effect, we need to draw using the
						// material's custom effect
						if (effect == null)
						{
							// If the model needs alpha blending
							if (_isAlphaBlendingNeeded)
							{
								// Enable it
								device.RenderState.AlphaBlendEnable = true;
								// Standard alpha blending: result = source·alpha + destination·(1
								// − alpha). For alpha 0.25, a red source over a blue background
								// gives a quarter red and three quarters blue.
								device.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
								// Blending is switched on and off around each part, and the
								// material's technique is chosen per part before its passes run.
								device.RenderState.SourceBlend = Blend.SourceAlpha;
							}

							// Set the technique of the material's effect
							SetTechnique(material.MaterialEffect, i, modelMesh);

							// Start the effect
							material.MaterialEffect.Begin();

							// Start going through each pass...
							foreach (EffectPass pass in material.MaterialEffect.CurrentTechnique.Passes)
							{
								// Start the pass
								pass.Begin();

								// Draw the pirmitive
								DrawPart(device, modelMesh, part);

								// Stop the pass
								pass.End();
							}

							// End the effect
							material.MaterialEffect.End();

							// If the model needs alpha blending
							if (_isAlphaBlendingNeeded)
							{
								// Disable it
								device.RenderState.AlphaBlendEnable = false;
								// Restores opaque replacement (source·1 + destination·0) after
								// every part, so later draws are not blended by this model's
								// setting.
								device.RenderState.DestinationBlend = Blend.Zero;
								device.RenderState.SourceBlend = Blend.One;
							}
						}
						else
						{
							// Set the custom effect's technique
							SetTechnique(effect, i, modelMesh);

							// Start the effect
							effect.Begin();

							// Start going through each pass...
							foreach (EffectPass pass in effect.CurrentTechnique.Passes)
							{
								// Start the pass
								pass.Begin();

								// Draw the pirmitive
								DrawPart(device, modelMesh, part);

								// Stop the pass
								pass.End();
							}

							// End the effect
							effect.End();
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws a part in a model.
		/// </summary>
		/// <param name="device">The device to draw the part with.</param>
		/// <param name="mesh">The mesh that the <paramref name="part" /> is in.</param>
		/// <param name="part">The part to draw.</param>
		private void DrawPart(GraphicsDevice device, ModelMesh mesh, ModelMeshPart part)
		{
			// Binds this mesh's shared index and vertex buffers and the part's declaration;
			// StreamOffset and VertexStride locate the part inside the shared vertex buffer.
			device.Indices = mesh.IndexBuffer;
			device.VertexDeclaration = part.VertexDeclaration;
			device.Vertices[0].SetSource(mesh.VertexBuffer, part.StreamOffset, part.VertexStride);
			// Draws PrimitiveCount triangles starting at StartIndex, with BaseVertex added to
			// every index and NumVertices bounding the range of vertices referenced from there.
			device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.BaseVertex, 0, part.NumVertices, part.StartIndex,
			                             part.PrimitiveCount);
			// Leaves no index buffer bound on the device once the part is drawn.
			device.Indices = null;
		}
		#endregion
	}
}
