/*
 * Shows a sector image and places route vertices on it as check-box child controls, joined by line
 * segments that OnPaint draws over the image. LoadSector reads the sector, its routes and their
 * vertex ("rts") elements from an XML map. It creates one vertex control per rts element in
 * vertex-number order and links neighbours through shared RouteLine objects held in StartOf and
 * EndOf. The mouse handlers drag a vertex and, on release, move the attached line ends to its
 * center. InsertVertex and DeleteVertex edit the chain and renumber the route, and SaveSector
 * writes the image and the current vertices back into the map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Drawing.Imaging;

namespace WalkMate
{
	class GraphicSector : PictureBox
	{
		/// <summary>
		/// Null until LoadSector finds a sector; SaveSector looks the sector up by this value, so a
		/// sector must be loaded first.
		/// </summary>
		public Guid? UUID { get; set; }

		/// <summary>
		/// Holds every vertex control of the loaded sector across all of its routes; InsertVertex
		/// re-sorts it by Number.
		/// </summary>
		private List<RouteVertex> _vertices = new List<RouteVertex>();
		/// <summary>
		/// Each line is the same object a vertex holds in StartOf or EndOf, so changing a vertex's
		/// line also changes what OnPaint draws.
		/// </summary>
		private List<RouteLine> _lines = new List<RouteLine>();

		public GraphicSector() : base()
		{
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// The lines are drawn after the base paint so they lie over the image; the vertex
			// controls paint themselves on top.
			foreach (RouteLine line in _lines)
			{
				using (Pen pen = new Pen(Color.RoyalBlue, 2.0F))
					e.Graphics.DrawLine(pen, line.Start, line.End);
			}
		}

		internal class RouteVertex : CheckBox
		{
			/// <summary>
			/// StartOf is the outgoing line and is null on the last vertex of an open route; EndOf
			/// is the incoming line and is null on the first vertex of an open route.
			/// </summary>
			public RouteLine StartOf { get; set; }
			public RouteLine EndOf { get; set; }
			public Point Center
			{
				get 
				{
					// A fixed 5-pixel offset from the top-left corner gives the point where lines
					// attach; for example, a vertex at (100, 40) has its center at (105, 45).
					int offset = 5;
					return new Point(this.Location.X + offset, this.Location.Y + offset); 
				} 

			}
			public Guid Sector { get; set; }
			public Guid Route { get; set; }
			public int Number { get; set; }
			public Guid? Checkpoint { get; set; }
			
			public RouteVertex() : base()
			{
			}

			public XElement Xml
			{ 
				get
				{
					// A null Checkpoint produces an empty checkpoint_uuid element, which the
					// setter turns back into null.
					return new XElement("rts",
						new XElement("sector_uuid", Sector),
						new XElement("route_uuid", Route),
						new XElement("vertex_number", Number),
						new XElement("x", this.Left),
						new XElement("y", this.Top),
						new XElement("checkpoint_uuid", Checkpoint));
				}
				set
				{
					// All six child elements must be present; a missing one fails on .Value, and
					// malformed text throws FormatException. Left and Top place the control at the
					// stored coordinates.
					this.Sector = Guid.Parse(value.Element("sector_uuid").Value);
					this.Route = Guid.Parse(value.Element("route_uuid").Value);
					this.Number = int.Parse(value.Element("vertex_number").Value);
					this.Left = int.Parse(value.Element("x").Value);
					this.Top = int.Parse(value.Element("y").Value);
					string cp = value.Element("checkpoint_uuid").Value;
					if (cp != string.Empty)
					{
						this.Checkpoint = Guid.Parse(cp);
					}
					else
					{
						this.Checkpoint = null;
					}
				}
			}
		}

		internal class RouteLine
		{
			public Point Start { get; set; }
			public Point End { get; set; }

			public RouteLine(Point start, Point end)
			{
				this.Start = start;
				this.End = end;
			}
		}

		/// <summary>
		/// This is the press point in the vertex's own coordinates, so the spot that was grabbed
		/// stays under the cursor while dragging.
		/// </summary>
		private Point _grab;

		private void PickVertex(object sender, MouseEventArgs e)
		{
			_grab = e.Location;
		}

		private void DragVertex(object sender, MouseEventArgs e)
		{
			RouteVertex cb = sender as RouteVertex;
			if (cb != null)
			{
				Control p = cb.Parent;
				if (p != null && e.Button == MouseButtons.Left)
				{
					// e.Location is relative to the vertex, which moves with each step, so e.X -
					// _grab.X is the cursor motion since the last move. For example, left 50, grab
					// x 4 and mouse x 9 give 55. Each axis is clamped separately, so a vertex can
					// slide along an edge.
					int newleft = cb.Left + e.Location.X - _grab.X;
					if (newleft >= 0 && newleft <= p.ClientSize.Width - cb.Width)
					{
						cb.Left = newleft;
					}

					int newtop = cb.Top + e.Location.Y - _grab.Y;
					if (newtop >= 0 && newtop <= p.ClientSize.Height - cb.Height)
					{
						cb.Top = newtop;
					}
				}
			}
		}

		private void ReleaseVertex(object sender, MouseEventArgs e)
		{
			RouteVertex cb = sender as RouteVertex;
			if (cb != null)
			{
				Control p = cb.Parent;
				if (p != null && e.Button == MouseButtons.Left)
				{
					// Lines are only updated on release, so during a drag they stay at their old
					// positions.
					if (cb.StartOf != null)
					{
						cb.StartOf.Start = cb.Center;
					}
					if (cb.EndOf != null)
					{
						cb.EndOf.End = cb.Center;
					}
					this.Invalidate();
				}
			}
		}

		/// <summary>
		/// A null tree node changes nothing. Otherwise the node's Tag must hold the sector element,
		/// or be null for no sector.
		/// </summary>
		internal void LoadSector(TreeNode treenode, XElement map, ContextMenuStrip vertmenu)
		{
			if (treenode != null)
			{
				// Handlers are detached before Dispose so the old vertices hold no references back
				// to this control. Dispose takes a vertex out of Controls, so a copy is walked.
				foreach (Control v in this.Controls.Cast<Control>().ToArray())
				{
					v.MouseDown -= new MouseEventHandler(PickVertex);
					v.MouseMove -= new MouseEventHandler(DragVertex);
					v.MouseUp -= new MouseEventHandler(ReleaseVertex);
					v.Dispose();
				}
				this.Controls.Clear();

				_lines.Clear();
				_vertices.Clear();

				this.UUID = null;

				XElement sector = (XElement)treenode.Tag;
				if (sector != null)
				{
					this.UUID = Guid.Parse(sector.Element("uuid").Value);

					// Empty image text decodes to zero bytes, and the sector then gets a 1x1
					// placeholder bitmap.
					byte[] imagedata = Convert.FromBase64String(sector.Element("image").Value);
					if (imagedata.Length > 0)
					{
						// GDI+ reads the image from its stream for as long as the image lives, so the
						// stream is left open.
						MemoryStream ms = new MemoryStream(imagedata);
						this.Image = Image.FromStream(ms);
					}
					else
					{
						this.Image = new Bitmap(1, 1);
					}

					// The join yields the route once per matching rts element. XElement compares
					// by reference, so the Distinct below leaves each route element once.
					var q = from route in map.Elements("route")
							join rts in map.Elements("rts") on route.Element("uuid").Value equals rts.Element("route_uuid").Value
							where rts.Element("sector_uuid").Value == sector.Element("uuid").Value
							select route;

					foreach (XElement route in q.Distinct())
					{
						bool loop = bool.Parse(route.Element("loop").Value);

						RouteVertex end = null;

						// This is a left join: each rts element is wrapped together with its
						// checkpoint, or alone when none matches. Ordering by the parsed number
						// puts 10 after 9.
						var r = from rts in map.Elements("rts")
								where rts.Element("route_uuid").Value == route.Element("uuid").Value &&
								rts.Element("sector_uuid").Value == this.UUID.ToString()
								join checkpoint in map.Elements("checkpoint") on
								rts.Element("checkpoint_uuid").Value equals checkpoint.Element("uuid").Value into checkpoints
								from checkpoint in checkpoints.DefaultIfEmpty()
								orderby int.Parse(rts.Element("vertex_number").Value)
								select new XElement("vertex", rts, checkpoint);

						List<XElement> list = r.ToList();

						// Tracing three vertices: line L0 starts at v0, v1 ends L0 and starts L1,
						// and v2 ends L1. That gives two lines, or three when loop is set, since
						// v2 then also gets a line back to the first vertex.
						int c = list.Count;
						int n = c - 1;
						RouteLine prev = null;
						for (int i = 0; i < c; i++)
						{
							RouteVertex v = new RouteVertex();
							if (i == 0)
							{
								// The first vertex is kept so a looped route's closing line can
								// end at it; the underline marks where the route starts.
								end = v;
								v.Font = new Font(v.Font, FontStyle.Underline);
							}
							v.Parent = this;
							v.AutoSize = true;
							v.Xml = list[i].Element("rts");
							// Checked shows whether a checkpoint is present; with AutoCheck off,
							// clicking never toggles it.
							v.Checked = v.Checkpoint != null;
							v.Text = v.Checked ? list[i].Element("checkpoint").Element("name").Value : string.Empty;
							v.MouseDown += new MouseEventHandler(PickVertex);
							v.MouseMove += new MouseEventHandler(DragVertex);
							v.MouseUp += new MouseEventHandler(ReleaseVertex);
							v.AutoCheck = false;
							v.ContextMenuStrip = vertmenu;
							_vertices.Add(v);
							v.BringToFront();

							if (prev != null)
							{
								prev.End = v.Center;
								v.EndOf = prev;
							}

							if (i < n || (i == n && loop))
							{
								prev = new RouteLine(v.Center, v.Center);
								v.StartOf = prev;
								if (i == n)
								{
									if (loop)
									{
										prev.End = end.Center;
										end.EndOf = prev;
									}
								}
								_lines.Add(prev);
							}
						}
					}

					this.Invalidate();
				}
				else
				{
					Image = new Bitmap(1, 1);
				}
			}
		}
			
		internal XElement SaveSector(XElement map, string newname)
		{
			// Exactly one sector element must carry this UUID, or Single throws. The map is
			// changed in place and then returned.
			XElement existing = (from item in map.Elements("sector") where item.Element("uuid").Value == this.UUID.ToString() select item).Single();
			
			// have to convert from PNG to JPG
			using (MemoryStream ms = new MemoryStream())
			using (Bitmap b = new Bitmap(this.Image))
			using (EncoderParameters encoder = new EncoderParameters(1))
			{
				encoder.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
				ImageCodecInfo codec = (from item in ImageCodecInfo.GetImageEncoders() where item.FormatID == ImageFormat.Jpeg.Guid select item).Single();
				b.Save(ms, codec, encoder);

				// Name and image are removed and added again, so they end up as the last children
				// of the sector element.
				existing.Element("name").Remove();
				existing.Add(new XElement("name", newname));
				existing.Element("image").Remove();
				existing.Add(new XElement("image", Convert.ToBase64String(ms.ToArray())));
			}
			
			(
				from rts in map.Elements("rts") 
				where rts.Element("sector_uuid").Value == this.UUID.ToString()
				select rts
			).Remove();

			// All of this sector's rts elements were removed first, so deleted vertices disappear
			// and moved or renumbered ones are written fresh.
			foreach (RouteVertex v in _vertices)
			{
				map.Add(v.Xml);
			}

			return map;
		}
		
		/// <summary>
		/// The vertex that was right-clicked becomes cur; the new vertex is placed at the cursor
		/// and follows cur in its route.
		/// </summary>
		internal void InsertVertex(object sender)
		{
			ToolStripMenuItem tsi = sender as ToolStripMenuItem;
			if (tsi != null)
			{
				ContextMenuStrip ctx = tsi.GetCurrentParent() as ContextMenuStrip;
				RouteVertex cur = ctx.SourceControl as RouteVertex;
				RouteVertex vertex = new RouteVertex();
				vertex.Parent = this;
				vertex.AutoSize = true;
				vertex.MouseDown += new MouseEventHandler(PickVertex);
				vertex.MouseMove += new MouseEventHandler(DragVertex);
				vertex.MouseUp += new MouseEventHandler(ReleaseVertex);
				vertex.AutoCheck = false;

				vertex.Number = cur.Number + 1;
				vertex.ContextMenuStrip = cur.ContextMenuStrip;
				vertex.Sector = cur.Sector;
				vertex.Route = cur.Route;

				vertex.Location = PointToClient(Cursor.Position);

				// The chain becomes cur, new line, new vertex, cur's former outgoing line. That
				// former line keeps its End and now starts at the new vertex.
				RouteLine line = new RouteLine(cur.Center, vertex.Center);

				vertex.EndOf = line;
				if (cur.StartOf != null)
				{
					vertex.StartOf = cur.StartOf;
					vertex.StartOf.Start = vertex.Center;
				}
				cur.StartOf = line;

				// The new vertex is not yet in the list, so it is not shifted. For example,
				// inserting after 2 in a route numbered 0 to 4 turns 3 and 4 into 4 and 5, and the
				// new vertex gets 3.
				foreach (RouteVertex v in _vertices.Where(item => item.Sector == cur.Sector && item.Route == cur.Route && item.Number > cur.Number))
				{
					v.Number += 1;
				}

				_lines.Add(line);
				_vertices.Add(vertex);

				_vertices.Sort((x, y) => x.Number.CompareTo(y.Number));
				vertex.BringToFront();
				
				this.Invalidate();
			}
		}

		internal void DeleteVertex(object sender)
		{
			ToolStripMenuItem tsi = sender as ToolStripMenuItem;
			if (tsi != null)
			{
				ContextMenuStrip ctx = tsi.GetCurrentParent() as ContextMenuStrip;
				RouteVertex cur = ctx.SourceControl as RouteVertex;

				RouteLine ep = cur.EndOf;

				// Finds the predecessor: the vertex whose outgoing line ends at cur. There is none
				// when cur has no EndOf, as the first vertex of an open route does.
				RouteVertex vertex = (from item in _vertices where item.StartOf != null && item.StartOf.Equals(ep) select item).SingleOrDefault();

				if (vertex == null) { // is first node
					// Its outgoing line goes, and the next vertex becomes the first.
					if (cur.StartOf != null) {
						_lines.Remove(cur.StartOf);
						_vertices.Single(item => item.EndOf == cur.StartOf).EndOf = null;
						cur.StartOf = null;
					}
				}
				else if(cur.StartOf == null) { // is last node
					_lines.Remove(ep);
					cur.EndOf = null;
					vertex.StartOf = null;
				}
				else { // is middle node
					// The incoming line is dropped, and the outgoing line is made to start where
					// the incoming one started, at the predecessor, which adopts it.
					_lines.Remove(cur.EndOf);
					cur.StartOf.Start = cur.EndOf.Start;
					vertex.StartOf = cur.StartOf;
					cur.EndOf = null;
					cur.StartOf = null;
				}

				// For example, deleting 2 from a route numbered 0 to 4 turns 3 and 4 into 2 and 3.
				foreach (RouteVertex v in _vertices.Where(item => item.Sector == cur.Sector && item.Route == cur.Route && item.Number > cur.Number))
				{
					v.Number -= 1;
				}

				_vertices.Remove(cur);

				cur.Dispose();
				this.Invalidate();
			}
		}
	}
}
