/*
 * Turns one flat float array into a drawn outline. The constructor splits the array into two
 * corner points, a line width, a shape code, a rotation, two flip flags and up to five adjust
 * values, and keeps the array in data. Draw normalizes the corners into a box, moves the drawing
 * origin to the box center, applies flips and rotation there, and hands DrawAutoShape a same-sized
 * box centered on the origin. DrawAutoShape switches on the shape code to one builder per shape;
 * each builder lays out a path from that box and the adjustValues list and strokes it. Most adjust
 * values are scaled as value / 100000 times a box dimension, while the pie, chord, arc and
 * block-arc builders read them as angles in degrees. The line-equation, ellipse-intersection and
 * circle-fit helpers at the end supply vertices that are not simple fractions of the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTec.Server.Core.WordImport.Gdi;

namespace PelbeTec.Server.Core.WordImport
{
	/// <summary>
	/// All fields are assigned only in the constructor, and Draw and the builders only read them,
	/// so Draw can run any number of times with the same result.
	/// </summary>
	public class OfficeAutoShape : IGraphShape
	{
		/// <summary>
		/// The raw input, kept after construction. Draw reads the corner pair at indexes 0–3 from
		/// it, and the line cases read it again to recover which corner came first. It must hold at
		/// least four values by the time Draw runs; otherwise the data[0]..data[3] reads throw.
		/// </summary>
		private float[] data;
		/// <summary>
		/// Width of the pen Draw creates. It defaults to 1 when the array has no index 4.
		/// </summary>
		private float lineWidth;
		/// <summary>
		/// Shape code from data[5]. The int cast truncates it, so 5.9 becomes 5; the result picks
		/// the case in DrawAutoShape.
		/// </summary>
		private int shapeType;
		/// <summary>
		/// Passed unchanged to RotateTransform after any flips; a value of exactly 0 skips that
		/// call.
		/// </summary>
		private float rotation;
		/// <summary>
		/// The flip flags count only when they are exactly 1. Any other value, such as 2 or -1,
		/// leaves that axis unflipped.
		/// </summary>
		private float flipX;
		private float flipY;
		/// <summary>
		/// Adjust values in input order, so adjustValues[k] matches data[9 + k]. The list always
		/// has at least one entry. Builders that read index 1 or 2 need data to reach index 10 or
		/// 11; shorter input leaves the list with one entry, and the indexer throws.
		/// </summary>
		List<AdjustValue> adjustValues;
		/// <summary>
		/// Reads the array by position: 0–3 are two corners, 4 is the line width (default 1), 5 the
		/// shape code (default 1, a straight line), 6 the rotation (default 0), 7 and 8 the flip
		/// flags (default 0), and 9–13 the adjust values. Each optional slot is read only when the
		/// array is long enough. A four-element array therefore yields a one-unit-wide straight
		/// line with no transform.
		/// </summary>
		public OfficeAutoShape(float[] data)
		{
			this.Type = GraphType.Shape;
			this.data = data;
			this.lineWidth = data.Length > 4 ? data[4] : 1;
			this.shapeType = data.Length > 5 ? (int)data[5] : 1;
			this.rotation = data.Length > 6 ? data[6] : 0;
			this.flipX = data.Length > 7 ? data[7] : 0;
			this.flipY = data.Length > 8 ? data[8] : 0;
			// This seed entry guarantees that adjustValues[0] exists, so builders reading index 0
			// never throw on short input. With RawValue 0.5, a builder that scales by 1/100000
			// gets 0.000005 of the box dimension.
			adjustValues = new List<AdjustValue>() { new AdjustValue() { RawValue = 0.5f, AngleValue = 0 } };
			if (data.Length > 9)
			{
				// data[9] replaces the seed instead of being appended, so index 0 is always the
				// first supplied adjust value. The raw and angle copies are identical; each
				// builder decides which reading to use.
				adjustValues[0] = new AdjustValue() { RawValue = data[9], AngleValue = data[9] };
				// The later slots are appended one by one inside the data.Length > 9 branch.
				// Length > 11 implies Length > 10, so the list never skips a slot and indexes stay
				// aligned with data[9 + k].
				if (data.Length > 10)
				{
					adjustValues.Add(new AdjustValue() { RawValue = data[10], AngleValue = data[10] });
				}
				if (data.Length > 11)
				{
					adjustValues.Add(new AdjustValue() { RawValue = data[11], AngleValue = data[11] });
				}
				if (data.Length > 12)
				{
					adjustValues.Add(new AdjustValue() { RawValue = data[12], AngleValue = data[12] });
				}
				if (data.Length > 13)
				{
					adjustValues.Add(new AdjustValue() { RawValue = data[13], AngleValue = data[13] });
				}
			}
		}
		/// <summary>
		/// The constructor sets this to GraphType.Shape; the setter is public, so callers can
		/// change it afterwards.
		/// </summary>
		public GraphType Type { get; set; }
		/// <summary>
		/// Draws the shape in its own frame: the origin moves to the box center, then the frame is
		/// flipped, then rotated, and finally the builder draws a box centered on that origin.
		/// </summary>
		public void Draw(Gdi.Graphics g, float centerX, float centerY, Axis axis)
		{
			// 计算形状的实际尺寸
			var left = Math.Min(data[0], data[2]);
			// The two corners may arrive in either order, and Min/Max normalize them. Example:
			// corners (10, 2) and (4, 8) give left 4, top 2, right 10, bottom 8.
			var top = Math.Min(data[1], data[3]);
			var right = Math.Max(data[0], data[2]);
			var bottom = Math.Max(data[1], data[3]);
			// The +1 makes the box include both corner coordinates, so the example corners (10, 2)
			// and (4, 8) give a 7 by 7 box rather than 6 by 6.
			var rect = new RectangleF(left, top, right - left + 1, bottom - top + 1);

			// 保存当前状态
			var save = g.Save();

			// 设置旋转和翻转变换
			g.TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
			// The translate to the box center comes first. The flip scale and rotation set after
			// it therefore act about the shape's own center: mirroring x sends a point 30 units
			// right of center to 30 units left of it. Flips are applied before the rotation.
			if (flipX == 1 || flipY == 1)
			{
				g.ScaleTransform(flipX == 1 ? -1 : 1, flipY == 1 ? -1 : 1);
			}
			// Only an exact 0 skips RotateTransform. The value is passed unconverted, so its unit
			// is whatever RotateTransform takes.
			if (rotation != 0)
			{
				g.RotateTransform(rotation);
			}

			// 绘制形状
			using (var pen = new Pen(Color.Black, this.lineWidth))
			{	
				// The builder gets a box of the same size centered on the origin; the 7 by 7
				// example becomes X = -3.5, Y = -3.5. The pen carries lineWidth and lives only for
				// this call. Builders that create their own pens or use Pens.Black don't use it.
				DrawAutoShape(g, pen, new RectangleF(-rect.Width / 2, -rect.Height / 2, rect.Width, rect.Height));
			}

			// 恢复画布状态
			g.Restore(save);
		}

		/// <summary>
		/// Dispatches on shapeType to one builder per shape, passing the origin-centered box from
		/// Draw. Codes with no case, such as 9, 39 or 61, match nothing and draw nothing. The
		/// builders read the stored adjustValues, and the line cases read data, so a direct call
		/// with another box still uses this shape's stored parameters.
		/// </summary>
		public void DrawAutoShape(Graphics g, Pen pen, RectangleF rect)
		{
			// 根据不同的形状类型绘制
			bool fill = false;
			// fill and stroke feed only the DrawPath call in case 4, so that right triangle is
			// outlined and never filled.
			bool stroke = true;
			switch (shapeType)
			{
				case 1: // 直线
				case 2: // 直线箭头
					// Codes 1 and 2 share this path. The normalized box has lost which corner came
					// first, so the endpoints are worked out again from the raw data order.
					using (var path = new GraphicsPath())
					{
						path.StartFigure();
						// Code 1 starts at the corner matching (data[0], data[1]). If data[2] <
						// data[0], the start x is rect.Right, otherwise rect.X, and the same test
						// on y picks rect.Bottom or rect.Y. Example: data 10, 0, 0, 5 runs from
						// (Right, Y) to (X, Bottom).
						if (shapeType == 1)
						{
							path.AddLine(data[2] < data[0] ? rect.Right : rect.X, data[3] < data[1] ? rect.Bottom : rect.Y, data[2] < data[0] ? rect.X : rect.Right, data[3] < data[1] ? rect.Y : rect.Bottom);
						}
						else
						{
							// Code 2 swaps the endpoints, so it runs from the second corner back
							// to the first. With the same data 10, 0, 0, 5 it goes from (X,
							// Bottom) to (Right, Y).
							path.AddLine(data[2] < data[0] ? rect.X : rect.Right, data[3] < data[1] ? rect.Y : rect.Bottom, data[2] < data[0] ? rect.Right : rect.X, data[3] < data[1] ? rect.Bottom : rect.Y);
						}
						g.DrawPath(pen, path);
					}
					break;
				case 3: // 三角形
					DrawTriangle(g, pen, rect);
					break;

				case 4: // 直角三角形
					using (var path = new GraphicsPath())
					{
						path.StartFigure();
						// Right triangle: the hypotenuse runs from top-left to bottom-right, and
						// the right angle sits at bottom-left.
						path.AddLine(rect.X, rect.Y, rect.Right, rect.Bottom);
						path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
						path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
						path.CloseFigure();
						DrawPath(g,pen, path, fill, stroke);
					}
					break;

				case 5: // 矩形
					DrawRectangle(g, pen, rect);
					break;

				case 6: // 菱形
					DrawDiamond(g, pen, rect);
					break;

				case 7: // 平行四边形
					DrawParallelogram(g, pen, rect);
					break;

				case 8: // 梯形
					DrawTrapezoid(g, pen, rect);
					break;

				case 10: // 五边形
					DrawPentagon(g, pen, rect);
					break;

				case 11: // 正六边形
					DrawHexagon(g, pen, rect);
					break;

				case 12: // 七边形
					DrawHeptagon(g, pen, rect);
					break;

				case 13: // 八边形
					DrawOctagon(g, pen, rect);
					break;

				case 14: // 十边形
					DrawDecagon(g, pen, rect);
					break;

				case 15: // 十二边形
					DrawDodecagon(g, pen, rect);
					break;

				case 16: // 四角星
					DrawStar4(g, pen, rect);
					break;

				case 17: // 五角星
					DrawStar5(g, pen, rect);
					break;

				case 18: // 六角星
					DrawStar6(g, pen, rect);
					break;

				case 19: // 七角星
					DrawStar7(g, pen, rect);
					break;

				case 26: // 圆角矩形
					// The field list is passed explicitly because DrawRoundRect also serves
					// DrawAlternateProcessFlow, which supplies its own fixed list.
					DrawRoundRect(g, pen, this.adjustValues, rect);
					break;

				case 27: // 单圆角矩形
					DrawRoundRightRect(g, pen, rect);
					break;

				case 28: // 圆角对角矩形
					DrawRoundTopBottomRect(g, pen, rect);
					break;

				case 29: // 圆角斜角矩形
					DrawRoundDiagonalRect(g, pen, rect);
					break;

				case 30: // 圆左下角矩形
					DrawRoundLeftCutRightRect(g, pen, rect);
					break;

				case 31: // 切角矩形
					DrawCutRightRect(g, pen, rect);
					break;

				case 32: // 切角对角矩形
					DrawCutTopBottomRect(g, pen, rect);
					break;

				case 33: // 切角斜角矩形
					DrawCutDiagonalRect(g, pen, rect);
					break;

				case 34: // 圆形矩形
					DrawPlaque(g, pen, rect);
					break;

				case 35: // 椭圆
					DrawEllipse(g, pen, rect);
					break;

				case 36: // 泪滴
					DrawTearDrop(g, pen, rect);
					break;

				case 37: // 五边形箭头
					DrawPentagonArrow(g, pen, rect);
					break;

				case 38: // 箭头
					DrawChevronArrow(g, pen, rect);
					break;

				case 40: // 椭圆饼形
					DrawPie(g, pen, rect);
					break;

				case 41: // 环形弧
					DrawBlockArc(g, pen, rect);
					break;

				case 42: // 车轮
					DrawWheel(g, pen, rect);
					break;

				case 43: // 禁止形
					DrawForbidden(g, pen, rect);
					break;

				case 44: // 右箭头
					DrawRightArrow(g, pen, rect);
					break;

				case 45: // 左箭头
					DrawLeftArrow(g, pen, rect);
					break;

				case 46: // 上箭头
					DrawUpArrow(g, pen, rect);
					break;

				case 47: // 下箭头
					DrawDownArrow(g, pen, rect);
					break;

				case 48: // 线条箭头
					DrawStripedRightArrow(g, pen, rect);
					break;

				case 49: // V形箭头
					DrawNotchedRightArrow(g, pen, rect);
					break;

				case 50: // 弯上箭头
					DrawBentUpArrow(g, pen, rect);
					break;

				case 51: // 左右箭头
					DrawLeftRightArrow(g, pen, rect);
					break;

				case 52: // 上下箭头
					DrawUpDownArrow(g, pen, rect);
					break;

				case 53: // 左上箭头
					DrawLeftUpArrow(g, pen, rect);
					break;

				case 54: // 左右上箭头
					DrawLeftRightUpArrow(g, pen, rect);
					break;

				case 55: // 四箭头
					DrawQuadArrow(g, pen, rect);
					break;

				case 56: // 箭头标注
					DrawCalloutLeftArrow(g, pen, rect);
					break;

				case 57: // 右箭头标注
					DrawCalloutRightArrow(g, pen, rect);
					break;

				case 58: // 上箭头标注
					DrawCalloutUpArrow(g, pen, rect);
					break;

				case 59: // 下箭头标注
					DrawCalloutDownArrow(g, pen, rect);
					break;

				case 60: // 左右箭头标注
					DrawCalloutLeftRightArrow(g, pen, rect);
					break;

				case 62: // 四箭头标注
					DrawCalloutQuadArrow(g, pen, rect);
					break;

				case 63: // 弯曲箭头
					DrawBentArrow(g, pen, rect);
					break;

				case 64: // 弯曲向上箭头
					DrawUTurnArrow(g, pen, rect);
					break;

				case 65: // 环形箭头
					DrawCircularRightArrow(g, pen, rect);
					break;

				case 66: // 反弯曲箭头
					DrawCircularLeftArrow(g, pen, rect);
					break;

				case 68: // 右弯箭头
					DrawCurvedRightArrow(g, pen, rect);
					break;

				case 69: // 左弯箭头
					DrawCurvedLeftArrow(g, pen, rect);
					break;

				case 70: // 上弯箭头
					DrawCurvedUpArrow(g, pen, rect);
					break;

				case 71: // 下弯箭头
					DrawCurvedDownArrow(g, pen, rect);
					break;

				case 73: // 立方体
					DrawCube(g, pen, rect);
					break;

				case 74: // 圆柱
					DrawCylinder(g, pen, rect);
					break;

				case 75: // 闪电形
					DrawLightningBolt(g, pen, rect);
					break;

				case 76: // 心形
					DrawHeart(g, pen, rect);
					break;

				case 77: // 太阳形
					DrawSun(g, pen, rect);
					break;

				case 78: // 月牙形
					DrawMoon(g, pen, rect);
					break;

				case 79: // 笑脸
					DrawFace(g, pen, rect);
					break;

				case 80: // 爆炸形1
					DrawExplosion8(g, pen, rect);
					break;

				case 81: // 爆炸形2
					DrawExplosion14(g, pen, rect);
					break;

				case 82: // 倒角矩形
					DrawBeveledRect(g, pen, rect);
					break;

				case 83: // 折角形
					DrawFoldedCornerRect(g, pen, rect);
					break;

				case 84: // 框架
					DrawFrame(g, pen, rect);
					break;

				case 85: // 半框架
					DrawHalfFrame(g, pen, rect);
					break;

				case 86: // L形
					DrawLShape(g, pen, rect);
					break;

				case 87: // 斜纹
					DrawDiagonalStripe(g, pen, rect);
					break;

				case 88: // 弦形
					DrawChord(g, pen, rect);
					break;

				case 89: // 弧
					DrawArc(g, pen, rect);
					break;

				case 90: // 左括号
					// The bracket builders take the list as a parameter, and here they receive the
					// shape's own stored values.
					DrawLeftBracket(g, pen,this.adjustValues, rect);
					break;

				case 91: // 右括号
					DrawRightBracket(g, pen, this.adjustValues, rect);
					break;

				case 92: // 左大括号
					DrawLeftBrace(g, pen, rect);
					break;

				case 93: // 右大括号
					DrawRightBrace(g, pen, rect);
					break;

				case 94: // 双括号
					// This binds to the private (Graphics, Pen, RectangleF) overload below; the
					// public overload with the same name takes an AdjustValue array instead.
					DrawDoubleBracket(g, pen, rect);
					break;

				case 95: // 双大括号
					DrawDoubleBrace(g, pen, rect);
					break;

				case 96: // 棱台
					DrawPyramid(g, pen, rect);
					break;

				case 97: // 四面体
					DrawTetrahedron(g, pen, rect);
					break;

				case 98: // 圆锥
					DrawCone(g, pen, rect);
					break;

				case 121: // 云形
					DrawClouds(g, pen, rect);
					break;

				case 131: // 十字形
					DrawCross(g, pen, rect);
					break;

				case 132: // 流程图：过程
					DrawProcessFlow(g, pen, rect);
					break;

				case 133: // 流程图：决策
					DrawDecisionFlow(g, pen, rect);
					break;

				case 134: // 流程图：数据
					DrawDataFlow(g, pen, rect);
					break;

				case 135: // 流程图：预定义过程
					DrawPredefinedProcessFlow(g, pen, rect);
					break;

				case 136: // 流程图：内部储存
					DrawInternalStorageFlow(g, pen, rect);
					break;

				case 137: // 流程图：文档
					DrawDocumentFlow(g, pen, rect);
					break;

				case 138: // 流程图：多文档
					DrawMultiDocumentFlow(g, pen, rect);
					break;

				case 139: // 流程图：终止
					DrawTerminatorFlow(g, pen, rect);
					break;

				case 140: // 流程图：准备
					DrawPreparationFlow(g, pen, rect);
					break;

				case 141: // 流程图：人工输入
					DrawManualInputFlow(g, pen, rect);
					break;

				case 142: // 流程图：人工操作
					DrawManualOperationFlow(g, pen, rect);
					break;

				case 143: // 流程图：连接点
					DrawConnectorFlow(g, pen, rect);
					break;

				case 144: // 流程图：卡片
					DrawCardFlow(g, pen, rect);
					break;

				case 145: // 流程图：打孔纸带
					DrawPunchedTapeFlow(g, pen, rect);
					break;

				case 146: // 流程图：单叉标志
					DrawSwimmingJunctionFlow(g, pen, rect);
					break;

				case 147: // 流程图：或
					DrawOrFlow(g, pen, rect);
					break;

				case 148: // 流程图：搜编
					DrawCollateFlow(g, pen, rect);
					break;

				case 149: // 流程图：排序
					DrawSortFlow(g, pen, rect);
					break;

				case 150: // 流程图：抽取
					// Code 150 reuses the isosceles triangle builder of code 3.
					DrawTriangle(g, pen, rect);
					break;

				case 151: // 流程图：合并
					DrawMergeFlow(g, pen, rect);
					break;

				case 153: // 流程图：穿孔数据
					DrawStoredDataFlow(g, pen, rect);
					break;

				case 154: // 流程图：顺序访问存储器
					DrawSequentialAccessStorageFlow(g, pen, rect);
					break;

				case 155: // 流程图：磁盘
					DrawMagneticDiskFlow(g, pen, rect);
					break;

				case 156: // 流程图：直接访问存储器
					DrawDirectAccessStorageFlow(g, pen, rect);
					break;

				case 157: // 流程图：显示
					DrawDisplayFlow(g, pen, rect);
					break;

				case 158: // 流程图：延期
					DrawDelayFlow(g, pen, rect);
					break;

				case 159: // 流程图：可选过程
					DrawAlternateProcessFlow(g, pen, rect);
					break;

				case 160: // 流程图：脱机操作
					DrawOffpageConnectorFlow(g, pen, rect);
					break;

				case 176: // 公式形：加号
					DrawPlusSign(g, pen, rect);
					break;

				case 177: // 公式形：减号
					DrawMinusSign(g, pen, rect);
					break;

				case 178: // 公式形：乘号
					DrawMultiplicationSign(g, pen, rect);
					break;

				case 179: // 公式形：除号
					DrawDivisionSign(g, pen, rect);
					break;

				case 180: // 公式形：等于号
					DrawEqualsSign(g, pen, rect);
					break;

				case 181: // 公式形：不等于号
					DrawNotEqualsSign(g, pen, rect);
					break;

			}
		}
		/// <summary>
		/// Fills in black first when needFill is set, then strokes when needStroke is set, so the
		/// outline is drawn over the fill. The brush is disposed as soon as the fill is done.
		/// </summary>
		void DrawPath(Graphics g, Pen pen, GraphicsPath path, bool needFill, bool needStroke)
		{
			if (needFill)
			{
				using (var brush = new SolidBrush(Color.Black))
				{
					g.FillPath(brush, path);
				}
			}
			if (needStroke)
			{
				g.DrawPath(pen, path);
			}
		}
		// 以下是各种形状的绘制方法实现
		private void DrawTriangle(Graphics g, Pen pen, RectangleF rect)
		{
			// Isosceles triangle: the apex is at rect.CenterX() on the top edge and the base runs
			// along the bottom edge. CloseFigure joins the last point back to the apex.
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(
					rect.CenterX(),
					rect.Y,
					rect.Right,
					rect.Bottom
				);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawRectangle(Graphics g, Pen pen, RectangleF rect)
		{
			g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
		}

		private void DrawDiamond(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// Diamond through the midpoints of the four edges, traced clockwise from the top.
				path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawParallelogram(Graphics g, Pen pen, RectangleF rect)
		{
			// The slant is a fraction of the width. Raw 25000 on a 200-wide box gives 50, so the
			// top edge starts 50 in from the left and the bottom edge stops 50 short of the right.
			float offset = rect.Width * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right - offset, rect.Bottom);
				path.AddLine(rect.Right - offset, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X + offset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawTrapezoid(Graphics g, Pen pen, RectangleF rect)
		{
			// The top edge is inset by offset on both sides while the bottom stays full width. Raw
			// 25000 on width 200 insets 50 and leaves a top of 100; above 50000 the two insets
			// pass each other and the top edge reverses.
			float offset = rect.Width * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.Right - offset, rect.Y);
				path.AddLine(rect.Right - offset, rect.Y, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X + offset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPentagon(Graphics g, Pen pen, RectangleF rect)
		{

			// Fixed fractions of the box, with no adjust value. a sets how far above the bottom
			// the side vertices sit, and b insets the bottom vertices from each side. On a 100 by
			// 100 box the side vertices are 62.35 above the bottom and the base runs from 18.93 to
			// 81.07.
			float a = 0.6235f * rect.Height;
			float b = 0.1893f * rect.Width;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.Bottom - a);
				path.AddLine(rect.Right, rect.Bottom - a, rect.Right - b, rect.Bottom);
				path.AddLine(rect.Right - b, rect.Bottom, rect.X + b, rect.Bottom);
				path.AddLine(rect.X + b, rect.Bottom, rect.X, rect.Bottom - a);
				path.AddLine(rect.X, rect.Bottom - a, rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawHexagon(Graphics g, Pen pen, RectangleF rect)
		{
			// The side inset comes from the height and is capped at half the width. Height 100,
			// width 80 and raw 60000 give min(60, 40) = 40, so the top and bottom edges shrink to
			// single points instead of reversing.
			float offset = Math.Min(rect.Height * adjustValues[0].RawValue / 100000, rect.Width/2);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.Right - offset, rect.Y);
				path.AddLine(rect.Right - offset, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - offset, rect.Bottom);
				path.AddLine(rect.Right - offset, rect.Bottom, rect.X + offset, rect.Bottom);
				path.AddLine(rect.X + offset, rect.Bottom, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + offset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}

		}

		private void DrawHeptagon(Graphics g, Pen pen, RectangleF rect)
		{
			// size insets the bottom vertices from each side and d places the lower side vertices
			// below the top, both as fixed fractions of the box.
			float size = rect.Width * 0.27149f;
			float d = rect.Height * 0.6468f;

			// The upper-left vertex p0 is where the line from the top-left corner to the bottom
			// middle meets the line from the top middle to the left edge a quarter of the way
			// down. p1 mirrors p0 across rect.CenterX(). On a 0, 0, 100, 100 box with
			// rect.CenterX() at 50, y = 2x meets y = 25 - x/2 at p0 (10, 20), giving p1 (90, 20).
			float[] line1 = GetLineEquation(new PointF(rect.X, rect.Y), new PointF(rect.CenterX(), rect.Bottom));
			float[] line2 = GetLineEquation(new PointF(rect.CenterX(), rect.Y), new PointF(rect.X, rect.Y + rect.Height / 4));
			PointF p0 = GetLineIntersection(line1, line2);
			PointF p1 = new PointF(rect.CenterX() + (rect.CenterX() - p0.X), p0.Y);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX(), rect.Y, p1.X, p1.Y);
				path.AddLine(p1.X, p1.Y, rect.Right, rect.Y + d);
				path.AddLine(rect.Right, rect.Y + d, rect.Right - size, rect.Bottom);
				path.AddLine(rect.Right - size, rect.Bottom, rect.X + size, rect.Bottom);
				path.AddLine(rect.X + size, rect.Bottom, rect.X, rect.Y + d);
				path.AddLine(rect.X, rect.Y + d, p0.X, p0.Y);
				path.AddLine(p0.X, p0.Y, rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		/// <summary>
		/// Intersects two lines stored as [a, b, c] for a·x + b·y + c = 0, the form GetLineEquation
		/// produces. It returns PointF.Empty when the lines are parallel.
		/// </summary>
		PointF GetLineIntersection(float[] line1, float[] line2)
		{
			float a1 = line1[0], b1 = line1[1], c1 = line1[2];
			float a2 = line2[0], b2 = line2[1], c2 = line2[2];
			// a1 = 0 means line1 is horizontal, y = -c1 / b1; the local named x holds that y
			// value. line2 is then solved for x at that height, so a2 = 0 as well (two horizontal
			// lines) returns PointF.Empty.
			if (a1 == 0)
			{
				if (a2 == 0) return PointF.Empty;
				var x = -c1 / b1;
				return new PointF(-(b2 * x + c2) / a2, x);
			}
			else
			{
				// Otherwise x is eliminated: substituting x = -(b1·y + c1) / a1 into line2 leaves
				// y·(b2 - a2·b1/a1) = a2·c1/a1 - c2. A zero coefficient means the lines are
				// parallel. Example: line1 [4, -4, 0] (y = x) and line2 [-1, 0, 2] (x = 2) give a
				// denominator of -1, y = 2 and x = 2.
				float denominator = b2 - a2 * b1 / a1;
				if (denominator == 0) return PointF.Empty;
				float y = (a2 * c1 / a1 - c2) / denominator;
				return new PointF(-(b1 * y + c1) / a1, y);
			}
		}
		private void DrawEllipse(Graphics g, Pen pen, RectangleF rect)
		{
			g.DrawEllipse(pen, rect.X, rect.Y, rect.Width, rect.Height);
		}

		private void DrawCutDiagonalRect(Graphics g, Pen pen, RectangleF rect)
		{
			// cutSize clips the top-left and bottom-right corners and cutSize2 the top-right and
			// bottom-left, both as fractions of the shorter side. The second value needs data to
			// reach index 10.
			float cutSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float cutSize2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + cutSize, rect.X + cutSize, rect.Y);
				path.AddLine(rect.X + cutSize, rect.Y, rect.Right - cutSize2, rect.Y);
				path.AddLine(rect.Right - cutSize2, rect.Y, rect.Right, rect.Y + cutSize2);
				path.AddLine(rect.Right, rect.Y + cutSize2, rect.Right, rect.Bottom - cutSize);
				path.AddLine(rect.Right, rect.Bottom - cutSize, rect.Right - cutSize, rect.Bottom);
				path.AddLine(rect.Right - cutSize, rect.Bottom, rect.X + cutSize2, rect.Bottom);
				path.AddLine(rect.X + cutSize2, rect.Bottom, rect.X, rect.Bottom - cutSize2);
				path.AddLine(rect.X, rect.Bottom - cutSize2, rect.X, rect.Y + cutSize);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}

		}

		private void DrawOctagon(Graphics g, Pen pen, RectangleF rect)
		{
			// Uses the same capped inset as the hexagon, at all four corners. The cap checks only
			// half the width, and the same offset is also used vertically at each corner.
			float offset = Math.Min(rect.Height* adjustValues[0].RawValue / 100000, rect.Width / 2);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.Right - offset, rect.Y);
				path.AddLine(rect.Right - offset, rect.Y, rect.Right, rect.Y + offset);
				path.AddLine(rect.Right, rect.Y + offset, rect.Right, rect.Bottom - offset);
				path.AddLine(rect.Right, rect.Bottom - offset, rect.Right - offset, rect.Bottom);
				path.AddLine(rect.Right - offset, rect.Bottom, rect.X + offset, rect.Bottom);
				path.AddLine(rect.X + offset, rect.Bottom, rect.X, rect.Bottom - offset);
				path.AddLine(rect.X, rect.Bottom - offset, rect.X, rect.Y + offset);
				path.AddLine(rect.X, rect.Y + offset, rect.X + offset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawDecagon(Graphics g, Pen pen, RectangleF rect)
		{
			// d insets the top and bottom edges. f insets the four slanted-side vertices, and e
			// places those vertices below the top and above the bottom. The two remaining vertices
			// sit at rect.CenterY() on the left and right edges.
			float d = rect.Width * 0.35049f;
			float e = rect.Height * 0.18849f;
			float f = rect.Width * 0.09700f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + d, rect.Y, rect.Right - d, rect.Y);
				path.AddLine(rect.Right - d, rect.Y, rect.Right - f, rect.Y + e);
				path.AddLine(rect.Right - f, rect.Y + e, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - f, rect.Bottom - e);
				path.AddLine(rect.Right - f, rect.Bottom - e, rect.Right - d, rect.Bottom);
				path.AddLine(rect.Right - d, rect.Bottom, rect.X + d, rect.Bottom);
				path.AddLine(rect.X + d, rect.Bottom, rect.X + f, rect.Bottom - e);
				path.AddLine(rect.X + f, rect.Bottom - e, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + f, rect.Y + e);
				path.AddLine(rect.X + f, rect.Y + e, rect.X + d, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawDodecagon(Graphics g, Pen pen, RectangleF rect)
		{
			// d and f are horizontal insets and e and h are the matching vertical ones. The top
			// and bottom edges are inset by d, the left and right edges by e, and each corner gets
			// an extra vertex at (f, h) from the corner.
			float d = rect.Width * 0.35449f;
			float e = rect.Height * 0.35449f;
			float f = rect.Width * 0.11700f;
			float h = rect.Height * 0.11700f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + d, rect.Y, rect.Right - d, rect.Y);
				path.AddLine(rect.Right - d, rect.Y, rect.Right - f, rect.Y + h);
				path.AddLine(rect.Right - f, rect.Y + h, rect.Right, rect.Y + e);
				path.AddLine(rect.Right, rect.Y + e, rect.Right, rect.Bottom - e);
				path.AddLine(rect.Right, rect.Bottom - e, rect.Right - f, rect.Bottom - h);
				path.AddLine(rect.Right - f, rect.Bottom - h, rect.Right - d, rect.Bottom);
				path.AddLine(rect.Right - d, rect.Bottom, rect.X + d, rect.Bottom);
				path.AddLine(rect.X + d, rect.Bottom, rect.X + f, rect.Bottom - h);
				path.AddLine(rect.X + f, rect.Bottom - h, rect.X, rect.Bottom - e);
				path.AddLine(rect.X, rect.Bottom - e, rect.X, rect.Y + e);
				path.AddLine(rect.X, rect.Y + e, rect.X + f, rect.Y + h);
				path.AddLine(rect.X + f, rect.Y + h, rect.X + d, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawStar4(Graphics g, Pen pen, RectangleF rect)
		{
			// Scales the adjust value by the height. Height 100 and raw 50000 give about 70.71. d
			// works out equal to a, because the height cancels.
			float a = 1.4142135f * rect.Height * adjustValues[0].RawValue / 100000;

			float d = rect.Height * a / rect.Height;
			float[] line = GetLineEquation(new PointF(rect.X, rect.Y), new PointF(rect.Right, rect.Bottom));
			var points = GetLineEllipseIntersection(line, rect.CenterY(), rect.CenterY(), d, a);
            using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX(), rect.Y, points[0].X, -points[0].Y);
				path.AddLine(points[0].X, -points[0].Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), points[0].X, points[0].Y);
				path.AddLine(points[0].X, points[0].Y, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, points[1].X, -points[1].Y);
				path.AddLine(points[1].X, -points[1].Y, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), points[1].X, points[1].Y);
				path.AddLine(points[1].X, points[1].Y, rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawStar5(Graphics g, Pen pen, RectangleF rect)
		{
			// shapeAdjust scales the inner vertices, and the three fractions below place the outer
			// vertices at fixed proportions of the box.
			float shapeAdjust = 1.94830f * adjustValues[0].RawValue / 100000;
			float lc = 0.18500f;
			float tc = 0.38200f;
			float rc = 0.12270f;

			// The outer vertices are the top middle, two side points ta below the top, and two
			// bottom points la in from each side. On a 100 by 100 box the side points are at y
			// 38.2 and the bottom points at x 18.5 and 81.5.
			float la = lc * rect.Width;
			float ta = tc * rect.Height;
			float ra = rc * rect.Width;


			// centerPoint is where the line from (X + ra, Y) to (Right - la, Bottom) crosses the
			// vertical line through rect.CenterX(). The array {-1, 0, CenterX} encodes -x +
			// CenterX = 0 in GetLineIntersection's [a, b, c] form.
			float[] line = GetLineEquation(new PointF(rect.X + ra, rect.Y), new PointF(rect.Right - la, rect.Bottom));
			PointF centerPoint = GetLineIntersection(line, new float[] { -1, 0, rect.CenterX() });

			// Calculate points for 5-pointed star
			PointF pp0 = new PointF((centerPoint.X - rect.X - la) * shapeAdjust, (centerPoint.Y - rect.Bottom) * shapeAdjust);
			// Each ppN is centerPoint minus one outer vertex, times shapeAdjust. centerPoint + ppN
			// therefore lies on the line from that outer vertex through centerPoint, on the far
			// side. pp0 uses the bottom-left vertex, and its point falls between the top and
			// upper-right vertices in the list.
			PointF pp1 = new PointF((centerPoint.X - rect.X) * shapeAdjust, (centerPoint.Y - rect.Y - ta) * shapeAdjust);
			PointF pp2 = new PointF((centerPoint.X - rect.CenterX()) * shapeAdjust, (centerPoint.Y - rect.Y) * shapeAdjust);
			PointF pp3 = new PointF((centerPoint.X - rect.Right) * shapeAdjust, (centerPoint.Y - rect.Y - ta) * shapeAdjust);
			PointF pp4 = new PointF((centerPoint.X - rect.Right + la) * shapeAdjust, (centerPoint.Y - rect.Bottom) * shapeAdjust);
			// Outer and inner vertices alternate, starting at the top. AddLines and CloseFigure
			// join the ten points into one outline.
			PointF[] points = new PointF[] {
				new PointF(rect.CenterX(), rect.Y),
				new PointF(centerPoint.X + pp0.X, centerPoint.Y + pp0.Y),
				new PointF(rect.Right, rect.Y + ta),
				new PointF(centerPoint.X + pp1.X, centerPoint.Y + pp1.Y),
				new PointF(rect.Right - la, rect.Bottom),
				new PointF(centerPoint.X + pp2.X, centerPoint.Y + pp2.Y),
				new PointF(rect.X + la, rect.Bottom),
				new PointF(centerPoint.X + pp3.X, centerPoint.Y + pp3.Y),
				new PointF(rect.X, rect.Y + ta),
				new PointF(centerPoint.X + pp4.X, centerPoint.Y + pp4.Y)
			};

			using (var path = new GraphicsPath())
            {
				path.StartFigure();
				path.AddLines(points);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}

		}

		private void DrawStar6(Graphics g, Pen pen, RectangleF rect)
		{
			// Inner radii: shapeAdjust is the vertical one, scaled from the height, and
			// shapeAdjustX the horizontal one, scaled from the width with an extra fixed factor.
			float shapeAdjust = rect.Height * adjustValues[0].RawValue / 100000;
			float shapeAdjustX = 1.1368f * rect.Width * adjustValues[0].RawValue / 100000;
			// The six outer points are the top and bottom middles plus four side points a quarter
			// of the height in from the top and bottom.
			PointF pointTop = new PointF(rect.CenterX(), rect.Y);
			PointF pointTopRight = new PointF(rect.Right, rect.Y + rect.Height / 4);
			PointF pointBottomRight = new PointF(rect.Right, rect.Bottom - rect.Height / 4);
			PointF pointBottom = new PointF(rect.CenterX(), rect.Bottom);
			PointF pointBottomLeft = new PointF(rect.X, rect.Bottom - rect.Height / 4);
			PointF pointTopLeft = new PointF(rect.X, rect.Y + rect.Height / 4);

			// The line through the midpoints of the top-to-upper-right edge and the
			// bottom-to-lower-left edge is cut against the inner ellipse, and the first hit
			// becomes p0. The [0] index needs at least one hit; an empty result throws.
			float[] line = GetLineEquation(new PointF((pointTopRight.X + pointTop.X) / 2, (pointTopRight.Y + pointTop.Y) / 2), new PointF((pointBottom.X + pointBottomLeft.X) / 2, (pointBottom.Y + pointBottomLeft.Y) / 2));
			PointF p0 = GetLineEllipseIntersection(line, rect.CenterX(), rect.CenterY(), shapeAdjustX, shapeAdjust)[0];
			// p1 mirrors p0 across the horizontal line through rect.CenterY(), p2 across both
			// axes, and p3 across the vertical line through rect.CenterX(). p4 and p5 sit on the
			// horizontal axis at the inner ellipse's half-width.
			PointF p1 = new PointF(p0.X, 2 * rect.CenterY() - p0.Y);
			PointF p2 = new PointF(2 * rect.CenterX() - p0.X, 2 * rect.CenterY() - p0.Y);
			PointF p3 = new PointF(2 * rect.CenterX() - p0.X, p0.Y);
			PointF p4 = new PointF(rect.CenterX() + shapeAdjustX, rect.CenterY());
			PointF p5 = new PointF(rect.CenterX() - shapeAdjustX, rect.CenterY());

			PointF[] points = {
				pointTop, p0, pointTopRight, p4,
				pointBottomRight, p1, pointBottom, p2,
				pointBottomLeft, p5, pointTopLeft, p3
			};
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLines(points);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawStar7(Graphics g, Pen pen, RectangleF rect)
		{
			// Inner ellipse radii: the vertical one comes from the height, and the horizontal one
			// from the width with a small fixed factor.
			float shapeAdjust = rect.Height * this.adjustValues[0].RawValue / 100000;
			float shapeAdjustX = 1.01124f * rect.Width * this.adjustValues[0].RawValue / 100000;
			// The first point uses the angle -π/2, so it lands on the top edge. Each step adds
			// π/7, so 14 points cover 2π exactly: outer points on the box's inscribed ellipse
			// alternate with inner points on the smaller ellipse.
			float angle = -(float)Math.PI / 2;

			var points = new List<PointF>();
			for (int i = 0; i < 7; i++)
			{
				float x = rect.CenterX() + (float)Math.Cos(angle) * rect.Width / 2;
				float y = rect.CenterY() + (float)Math.Sin(angle) * rect.Height / 2;
				points.Add(new PointF(x, y));
				angle += (float)Math.PI / 7f;

				float hx = rect.CenterX() + (float)Math.Cos(angle) * shapeAdjustX;
				float hy = rect.CenterY() + (float)Math.Sin(angle) * shapeAdjust;
				points.Add(new PointF(hx, hy));
				angle += (float)Math.PI / 7f;
			}
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLines(points.ToArray());
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		/// <summary>
		/// Intersects the line a·x + b·y + c = 0 (line[0..2]) with an axis-aligned ellipse centered
		/// at (cx, cy) whose semi-axes are the parameters a and b. It returns an empty array for a
		/// miss, one point for a tangent and two points otherwise.
		/// </summary>
		private PointF[] GetLineEllipseIntersection(float[] line, float cx, float cy, float a, float b)
		{
			float r1, r2, j, k;
			// A zero y-coefficient means the vertical line x = -c/a. A line whose x- and
			// y-coefficients are both zero returns no points.
			if (line[1] == 0)
			{
				// 垂直线的情况
				if (line[0] == 0) return new PointF[0];
				float x_tmp = -line[2] / line[0];
				// tmp_value is 1 - ((x - cx)/a)². A negative value means the line passes outside
				// the ellipse; zero means it touches at one point.
				float tmp_value = 1.0f - (x_tmp - cx) * (x_tmp - cx) / (a * a);
				if (tmp_value < 0) return new PointF[0];
				float root = (float)Math.Sqrt(tmp_value * (b * b));
				float y_tmp1 = root + cy;
				float y_tmp2 = -root + cy;
                if (tmp_value == 0)
                {
					return new PointF[] { new PointF(x_tmp, y_tmp1)};
				}
				else
				{
					return new PointF[] { new PointF(x_tmp, y_tmp1), new PointF(x_tmp, y_tmp2)};
				}
				
			}

			// Otherwise the line is y = k_tmp·x + b_tmp, and l is its height above cy at x = cx.
			// Substituting u = x - cx into the ellipse equation gives m·u² + 2n·u + o = 0 with m,
			// n and o as below, so p is the quarter-discriminant.
			float k_tmp = -line[0] / line[1];
			float b_tmp = -line[2] / line[1];
			float l = k_tmp * cx + b_tmp - cy;

			float m = b * b + a * a * k_tmp * k_tmp;
			float n = k_tmp * l * a * a;
			float o = (l * l - b * b) * a * a;
			float p = n * n - m * o;

			// p < 0 is a miss and p = 0 a tangent. Example: the unit circle at the origin and the
			// line through (-1, 0) and (1, 0), coefficients [0, -2, 0], give k = 0, l = 0, m = 1,
			// n = 0, o = -1 and p = 1, so the hits are (1, 0) and (-1, 0).
			if (p < 0) return new PointF[0];
			if (p == 0)
			{
				r1 = -n / m + cx;
				r2 = k_tmp * r1 + b_tmp;
				return new PointF[] { new PointF(r1, r2) };
			}

			p = (float)Math.Sqrt(p);
			// Both roots are shifted back by cx, and their y values come from the line equation.
			// The root taken with +√p is listed first.
			r1 = (-n + p) / m + cx;
			r2 = k_tmp * r1 + b_tmp;
			j = (-n - p) / m + cx;
			k = k_tmp * j + b_tmp;
			return new PointF[] { new PointF(r1, r2), new PointF(j, k) };
		}

		/// <summary>
		/// Uses the list parameter rather than the field, so DrawAlternateProcessFlow can supply
		/// its own radius. cornerR is a fraction of the shorter side: a 200 by 100 box with raw
		/// 16667 gets about 16.7. Each corner arc sits in a 2·cornerR square tucked into its
		/// corner, and the straight edges run between the arc ends.
		/// </summary>
		private void DrawRoundRect(Graphics g, Pen pen, List<AdjustValue> adjustValues, RectangleF rect)
		{
			float cornerR = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, cornerR * 2, cornerR * 2, 180, 90); // 左上角弧线
				path.AddLine(rect.X + cornerR, rect.Y, rect.Right - cornerR, rect.Y); // 上边线
				path.AddArc(rect.Right - cornerR * 2, rect.Y, cornerR * 2, cornerR * 2, 270, 90); // 右上角弧线
				path.AddLine(rect.Right, rect.Y + cornerR, rect.Right, rect.Bottom - cornerR); // 右边线
				path.AddArc(rect.Right - cornerR * 2, rect.Bottom - cornerR * 2, cornerR * 2, cornerR * 2, 0, 90); // 右下角弧线
				path.AddLine(rect.Right - cornerR, rect.Bottom, rect.X + cornerR, rect.Bottom); // 下边线
				path.AddArc(rect.X, rect.Bottom - cornerR * 2, cornerR * 2, cornerR * 2, 90, 90); // 左下角弧线
				path.AddLine(rect.X, rect.Bottom - cornerR, rect.X, rect.Y + cornerR); // 左边线
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawRoundRightRect(Graphics g, Pen pen, RectangleF rect)
		{
			// Only the top-right corner is rounded, with DrawRoundRect's radius rule; the other
			// three corners stay square.
			float cornerR = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - cornerR, rect.Y);
				path.AddArc(rect.Right - cornerR * 2, rect.Y, cornerR * 2, cornerR * 2, 270, 90);
				path.AddLine(rect.Right, rect.Y + cornerR, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawRoundTopBottomRect(Graphics g, Pen pen, RectangleF rect)
		{
			// cornerR rounds both top corners and cornerR2 both bottom corners, and the second
			// value needs data to reach index 10. Each corner is a cubic Bezier whose first
			// control point is the box corner and whose second control point equals its end point.
			float cornerR = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float cornerR2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + cornerR, rect.Y, rect.Right - cornerR, rect.Y);
				path.AddBezier(rect.Right - cornerR, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + cornerR, rect.Right, rect.Y + cornerR);
				path.AddLine(rect.Right, rect.Y + cornerR, rect.Right, rect.Bottom - cornerR2);
				path.AddBezier(rect.Right, rect.Bottom - cornerR2, rect.Right, rect.Bottom, rect.Right - cornerR2, rect.Bottom, rect.Right - cornerR2, rect.Bottom);
				path.AddLine(rect.Right - cornerR2, rect.Bottom, rect.X + cornerR2, rect.Bottom);
				path.AddBezier(rect.X + cornerR2, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom - cornerR2, rect.X, rect.Bottom - cornerR2);
				path.AddLine(rect.X, rect.Bottom - cornerR2, rect.X, rect.Y + cornerR);
				path.AddBezier(rect.X, rect.Y + cornerR, rect.X, rect.Y, rect.X + cornerR, rect.Y, rect.X + cornerR, rect.Y);
				path.CloseFigure();
				g.DrawPath(Pens.Black, path);
			}
		}

		private void DrawRoundDiagonalRect(Graphics g, Pen pen, RectangleF rect)
		{
			// cornerR rounds the top-left and bottom-right corners, and cornerR2 the top-right and
			// bottom-left. The corners are built with the same Bezier pattern as
			// DrawRoundTopBottomRect.
			float cornerR = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float cornerR2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + cornerR, rect.Y, rect.Right - cornerR2, rect.Y);
				path.AddBezier(rect.Right - cornerR2, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + cornerR2, rect.Right, rect.Y + cornerR2);
				path.AddLine(rect.Right, rect.Y + cornerR2, rect.Right, rect.Bottom - cornerR);
				path.AddBezier(rect.Right, rect.Bottom - cornerR, rect.Right, rect.Bottom, rect.Right - cornerR, rect.Bottom, rect.Right - cornerR, rect.Bottom);
				path.AddLine(rect.Right - cornerR, rect.Bottom, rect.X + cornerR2, rect.Bottom);
				path.AddBezier(rect.X + cornerR2, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom - cornerR2, rect.X, rect.Bottom - cornerR2);
				path.AddLine(rect.X, rect.Bottom - cornerR2, rect.X, rect.Y + cornerR);
				path.AddBezier(rect.X, rect.Y + cornerR, rect.X, rect.Y, rect.X + cornerR, rect.Y, rect.X + cornerR, rect.Y);
				path.CloseFigure();
				g.DrawPath(Pens.Black, path);
			}
		}

		private void DrawRoundLeftCutRightRect(Graphics g, Pen pen, RectangleF rect)
		{
			// The top-left corner is rounded with radius cornerR, and the top-right is cut by a
			// chamfer with equal legs of cornerR2. The path ends with the top-left arc, and
			// CloseFigure joins its end back to the first point.
			float cornerR = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float cornerR2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + cornerR, rect.Y, rect.Right - cornerR2, rect.Y);
				path.AddLine(rect.Right - cornerR2, rect.Y, rect.Right, rect.Y + cornerR2);
				path.AddLine(rect.Right, rect.Y + cornerR2, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + cornerR);
				path.AddArc(rect.X, rect.Y, cornerR * 2, cornerR * 2, 180, 90);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCutRightRect(Graphics g, Pen pen, RectangleF rect)
		{
			// A single chamfer on the top-right corner, with both legs equal to cutSize.
			float cutSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - cutSize, rect.Y);
				path.AddLine(rect.Right - cutSize, rect.Y, rect.Right, rect.Y + cutSize);
				path.AddLine(rect.Right, rect.Y + cutSize, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCutTopBottomRect(Graphics g, Pen pen, RectangleF rect)
		{
			// cutSize chamfers both top corners and cutSize2 both bottom corners; the second value
			// needs data to reach index 10.
			float cutSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float cutSize2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + cutSize, rect.X + cutSize, rect.Y);
				path.AddLine(rect.X + cutSize, rect.Y, rect.Right - cutSize, rect.Y);
				path.AddLine(rect.Right - cutSize, rect.Y, rect.Right, rect.Y + cutSize);
				path.AddLine(rect.Right, rect.Y + cutSize, rect.Right, rect.Bottom - cutSize2);
				path.AddLine(rect.Right, rect.Bottom - cutSize2, rect.Right - cutSize2, rect.Bottom);
				path.AddLine(rect.Right - cutSize2, rect.Bottom, rect.X + cutSize2, rect.Bottom);
				path.AddLine(rect.X + cutSize2, rect.Bottom, rect.X, rect.Bottom - cutSize2);
				path.AddLine(rect.X, rect.Bottom - cutSize2, rect.X, rect.Y + cutSize);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPlaque(Graphics g, Pen pen, RectangleF rect)
        {
			// Concave corners: each arc's box is a 2·radius square centered on a corner of rect,
			// and the negative sweeps bend the quarter-circles inward. At the top-right, starting
			// at 180 and sweeping -90 runs from the point left of the corner to the point below
			// it.
			float radius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + radius, rect.Y, rect.Right - radius, rect.Y);
				path.AddArc(rect.Right - radius, rect.Y - radius, 2 * radius, 2 * radius, 180, -90);
				path.AddLine(rect.Right, rect.Y + radius, rect.Right, rect.Bottom - radius);
				path.AddArc(rect.Right - radius, rect.Bottom - radius, 2 * radius, 2 * radius, 270, -90);
				path.AddLine(rect.Right - radius, rect.Bottom, rect.X + radius, rect.Bottom);
				path.AddArc(rect.X - radius, rect.Bottom - radius, 2 * radius, 2 * radius, 0, -90);
				path.AddLine(rect.X, rect.Bottom - radius, rect.X, rect.Y + radius);
				path.AddArc(rect.X - radius, rect.Y - radius, 2 * radius, 2 * radius, 90, -90);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawTearDrop(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Three quarters of the box's ellipse, from 0 to 270, then a straight edge from
				// the top middle out to the top-right corner. CloseFigure drops from that corner
				// back to the arc's start, which makes the pointed corner.
				var r = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
				path.AddArc(r, 0, 270);
				path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPentagonArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// cornerSize is the depth of the point, as a fraction of the shorter side. Raw 50000
			// on a 200 by 100 box gives a point 50 deep that meets the right edge at
			// rect.CenterY().
			float cornerSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - cornerSize, rect.Y);
				path.AddLine(rect.Right - cornerSize, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - cornerSize, rect.Bottom);
				path.AddLine(rect.Right - cornerSize, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawChevronArrow(Graphics g, Pen pen, RectangleF rect)
		{
			float cornerSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			// The notch copies the slope of the point's upper edge, moved to pass through the
			// top-left corner and read at rect.CenterY(). On a 200 by 100 box at (0, 0) with raw
			// 50000, the edge (150, 0)–(200, 50) is [50, -50, -7500]; through (0, 0) c becomes 0,
			// and at y = 50 the notch lands at x = 50.
			float[] line = GetLineEquation(new PointF(rect.Right - cornerSize, rect.Y), new PointF(rect.Right, rect.CenterY()));
			line = GetParallelLine(line, rect.X, rect.Y);
			PointF point = new PointF(GetLineX(line, rect.CenterY()), rect.CenterY());
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - cornerSize, rect.Y);
				path.AddLine(rect.Right - cornerSize, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - cornerSize, rect.Bottom);
				path.AddLine(rect.Right - cornerSize, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, point.X, point.Y);
				path.AddLine(point.X, point.Y, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPie(Graphics g, Pen pen, RectangleF rect)
		{
			// AngleValue degrees are converted to radians and back to degrees for AddArc. The arc
			// starts at the first value and sweeps end minus start: 30 and 120 give start 30 and
			// sweep 90, and a smaller end value gives a negative sweep. The second value needs
			// data to reach index 10.
			float startAngle = adjustValues[0].AngleValue * (float)Math.PI / 180;
			float endAngle = adjustValues[1].AngleValue * (float)Math.PI / 180;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// The zero-length line puts the figure's first point at rect.CenterX()/CenterY().
				// The arc then joins that point, and CloseFigure returns to it, forming the wedge.
				path.AddLine(rect.CenterX(), rect.CenterY(), rect.CenterX(), rect.CenterY());
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, startAngle * 180 / (float)Math.PI, (endAngle - startAngle) * 180 / (float)Math.PI);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawBlockArc(Graphics g, Pen pen, RectangleF rect)
		{
			float startAngle = adjustValues[0].AngleValue * (float)Math.PI / 180;
			float endAngle = adjustValues[1].AngleValue * (float)Math.PI / 180;
			// Needs three adjust values, so data must reach index 11: two angles, plus a ring
			// thickness that is a fraction of the shorter side.
			float arcWidth = Math.Min(rect.Height, rect.Width) * adjustValues[2].RawValue / 100000;
			float sinSAng = (float)Math.Sin(startAngle), cosSAng = (float)Math.Cos(startAngle);
			float sinEAng = (float)Math.Sin(endAngle), cosEAng = (float)Math.Cos(endAngle);
			// p1s and p1t are the start-angle points on the outer ellipse and on the inner one,
			// whose semi-axes are each reduced by arcWidth; p2s and p2t are the same at the end
			// angle. Both are placed parametrically as center plus cos/sin times semi-axis.
			PointF p1s = new PointF(rect.CenterX() + cosSAng * rect.Width / 2, rect.CenterY() + sinSAng * rect.Height / 2);
			PointF p1t = new PointF(rect.CenterX() + cosSAng * (rect.Width / 2 - arcWidth), rect.CenterY() + sinSAng * (rect.Height / 2 - arcWidth));

			PointF p2s = new PointF(rect.CenterX() + cosEAng * rect.Width / 2, rect.CenterY() + sinEAng * rect.Height / 2);
			PointF p2t = new PointF(rect.CenterX() + cosEAng * (rect.Width / 2 - arcWidth), rect.CenterY() + sinEAng * (rect.Height / 2 - arcWidth));
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// Outline order: the outer arc from start to end, a line inward at the end angle,
				// the inner arc back from end to start with the sweep negated, and a line outward
				// at the start angle. Together they close a ring segment.
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, startAngle * 180 / (float)Math.PI, (endAngle - startAngle) * 180 / (float)Math.PI);
				path.AddLine(p2s.X, p2s.Y, p2t.X, p2t.Y);
				path.AddArc(rect.X + arcWidth, rect.Y + arcWidth, rect.Width - 2 * arcWidth, rect.Height - 2 * arcWidth, endAngle * 180 / (float)Math.PI, (startAngle - endAngle) * 180 / (float)Math.PI);
				path.AddLine(p1t.X, p1t.Y, p1s.X, p1s.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawWheel(Graphics g, Pen pen, RectangleF rect)
		{
			// hubSize is how far the inner ellipse is inset on every side, and the two closed
			// figures form a ring. Raw 20000 on a 100 by 100 box insets 20 and leaves a 60 by 60
			// inner ellipse; above 50000 the inner size turns negative.
			float hubSize = Math.Min(rect.Height, rect.Width) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
				path.CloseFigure();
				path.StartFigure();
				path.AddEllipse(rect.X + hubSize, rect.Y + hubSize, rect.Width - 2 * hubSize, rect.Height - 2 * hubSize);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawForbidden(Graphics g, Pen pen, RectangleF rect)
		{
			// width is both the ring thickness and the bar thickness, as a fraction of the shorter
			// side.
			float width = Math.Min(rect.Height, rect.Width) * adjustValues[0].RawValue / 100000;
			float[] line = GetLineEquation(new PointF(rect.X, rect.Y), new PointF(rect.Right, rect.Bottom));
			// symPoint starts as the vector from the rect.CenterX()/CenterY() point to the
			// bottom-right corner. It then goes through MathUtils.RotatePoint and is rescaled to
			// length width/2, so p1 and p2 sit that far on either side of the center.
			PointF symPoint = new PointF(rect.Right - rect.CenterX(), rect.Bottom - rect.CenterY());
			symPoint = MathUtils.RotatePoint(symPoint.X, symPoint.Y, 0, 0, 90);
			float w = (float)Math.Sqrt(symPoint.X * symPoint.X + symPoint.Y * symPoint.Y);
			symPoint.X = width * symPoint.X / (2 * w);
			symPoint.Y = width * symPoint.Y / (2 * w);
			PointF p1 = new PointF(rect.CenterX() + symPoint.X, rect.CenterY() + symPoint.Y);
			PointF p2 = new PointF(rect.CenterX() - symPoint.X, rect.CenterY() - symPoint.Y);

			// line1 and line2 are copies of the top-left to bottom-right diagonal, moved to pass
			// through p1 and p2; they are the two long edges of the bar.
			float[] line1 = GetParallelLine(line, p1.X, p1.Y);
			float[] line2 = GetParallelLine(line, p2.X, p2.Y);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
				path.CloseFigure();
				// Each bar edge is cut against the inner ellipse, whose semi-axes are reduced by
				// width. The two hit angles from Atan2, in radians, are converted to degrees, and
				// an arc between them is closed by its chord. A line that misses or only touches
				// the inner ellipse returns fewer than two points, and its arc is skipped.
				var points = GetLineEllipseIntersection(line1, rect.CenterX(), rect.CenterY(), rect.Width / 2 - width, rect.Height / 2 - width);
				if (points.Length >= 2)
				{
					float angle1 = (float)Math.Atan2(points[0].Y - rect.CenterY(), points[0].X - rect.CenterX());
					float angle2 = (float)Math.Atan2(points[1].Y - rect.CenterY(), points[1].X - rect.CenterX());
					path.StartFigure();
					path.AddArc(rect.X + width, rect.Y + width, rect.Width - 2 * width, rect.Height - 2 * width, angle2 * 180 / (float)Math.PI, (angle1 - angle2) * 180 / (float)Math.PI);
					path.CloseFigure();
				}

				// Same as above for the second bar edge, but with the start and sweep taken in the
				// opposite order to line1's arc.
				var points2 = GetLineEllipseIntersection(line2, rect.CenterX(), rect.CenterY(), rect.Width / 2 - width, rect.Height / 2 - width);
				if (points2.Length >= 2)
				{
					float angle1 = (float)Math.Atan2(points2[0].Y - rect.CenterY(), points2[0].X - rect.CenterX());
					float angle2 = (float)Math.Atan2(points2[1].Y - rect.CenterY(), points2[1].X - rect.CenterX());
					path.StartFigure();
					path.AddArc(rect.X + width, rect.Y + width, rect.Width - 2 * width, rect.Height - 2 * width, angle1 * 180 / (float)Math.PI, (angle2 - angle1) * 180 / (float)Math.PI);
					path.CloseFigure();
				}
				g.DrawPath(pen, path);
			}
		}

		private void DrawRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// arrowWidth is the head's length along x, taken from the second adjust value times
			// the height. midY insets the shaft from the top and bottom by (1 -
			// raw0/100000)·height/2. With height 100, raw0 50000 and raw1 50000, the shaft is 50
			// thick, from Y + 25 to Bottom - 25, and the head is 50 long.
			float arrowWidth = rect.Height * adjustValues[1].RawValue / 100000;
			float midY = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + midY, rect.Right - arrowWidth, rect.Y + midY);
				path.AddLine(rect.Right - arrowWidth, rect.Y + midY, rect.Right - arrowWidth, rect.Y);
				path.AddLine(rect.Right - arrowWidth, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.Right - arrowWidth, rect.Bottom - midY);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - midY, rect.X, rect.Bottom - midY);
				path.AddLine(rect.X, rect.Bottom - midY, rect.X, rect.Y + midY);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawLeftArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawRightArrow: the same arrowWidth and midY, with the head at rect.X.
			float arrowWidth = rect.Height * adjustValues[1].RawValue / 100000;
			float midY = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.Right, rect.Y + midY, rect.X + arrowWidth, rect.Y + midY);
				path.AddLine(rect.X + arrowWidth, rect.Y + midY, rect.X + arrowWidth, rect.Y);
				path.AddLine(rect.X + arrowWidth, rect.Y, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + arrowWidth, rect.Bottom);
				path.AddLine(rect.X + arrowWidth, rect.Bottom, rect.X + arrowWidth, rect.Bottom - midY);
				path.AddLine(rect.X + arrowWidth, rect.Bottom - midY, rect.Right, rect.Bottom - midY);
				path.AddLine(rect.Right, rect.Bottom - midY, rect.Right, rect.Y + midY);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Here arrowWidth is the shaft's inset from each side, (1 - raw0/100000)·width/2, and
			// midX is the head's height below the top, taken from the width times raw1. Width 100,
			// raw0 50000 and raw1 50000 give a shaft 50 wide and a head 50 tall.
			float arrowWidth = rect.Width / 2 - rect.Width / 2 * adjustValues[0].RawValue / 100000;
			float midX = rect.Width * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + arrowWidth, rect.Bottom, rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.Right - arrowWidth, rect.Y + midX);
				path.AddLine(rect.Right - arrowWidth, rect.Y + midX, rect.Right, rect.Y + midX);
				path.AddLine(rect.Right, rect.Y + midX, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.X, rect.Y + midX);
				path.AddLine(rect.X, rect.Y + midX, rect.X + arrowWidth, rect.Y + midX);
				path.AddLine(rect.X + arrowWidth, rect.Y + midX, rect.X + arrowWidth, rect.Bottom);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawDownArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawUpArrow, with the head at the bottom and midX measured up from
			// rect.Bottom.
			float arrowWidth = rect.Width / 2 - rect.Width / 2 * adjustValues[0].RawValue / 100000;
			float midX = rect.Width * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + arrowWidth, rect.Y, rect.Right - arrowWidth, rect.Y);
				path.AddLine(rect.Right - arrowWidth, rect.Y, rect.Right - arrowWidth, rect.Bottom - midX);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - midX, rect.Right, rect.Bottom - midX);
				path.AddLine(rect.Right, rect.Bottom - midX, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - midX);
				path.AddLine(rect.X, rect.Bottom - midX, rect.X + arrowWidth, rect.Bottom - midX);
				path.AddLine(rect.X + arrowWidth, rect.Bottom - midX, rect.X + arrowWidth, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawStripedRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			float arrowWidth = rect.Height * adjustValues[1].RawValue / 100000;
			float midY = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
			// ss is a fixed fraction of the width. On a 200-wide box ss ≈ 3.89: the stripes cover
			// X to X + 3.89 and X + 7.78 to X + 15.57, and the shaft starts at X + 19.46. The
			// arrow body otherwise matches DrawRightArrow.
			float ss = 0.01946f * rect.Width;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddRectangle(new RectangleF(rect.X, rect.Y + midY, ss, rect.Height - 2 * midY));
				path.AddRectangle(new RectangleF(rect.X + 2 * ss, rect.Y + midY, 2 * ss, rect.Height - 2 * midY));

				path.StartFigure();
				path.AddLine(rect.X + 5 * ss, rect.Y + midY, rect.Right - arrowWidth, rect.Y + midY);
				path.AddLine(rect.Right - arrowWidth, rect.Y + midY, rect.Right - arrowWidth, rect.Y);
				path.AddLine(rect.Right - arrowWidth, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.Right - arrowWidth, rect.Bottom - midY);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - midY, rect.X + 5 * ss, rect.Bottom - midY);
				path.AddLine(rect.X + 5 * ss, rect.Bottom - midY, rect.X + 5 * ss, rect.Y + midY);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawNotchedRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			float arrowWidth = rect.Height * adjustValues[1].RawValue / 100000;
			float midY = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
			// The notch copies the slope of the head's upper edge, moved to pass through the
			// shaft's top-left corner (X, Y + midY) and read at rect.CenterY(). On a 200 by 100
			// box at (0, 0) with both raws 50000, that is [50, -50, 1250], and the notch lands at
			// (25, 50).
			float[] line1 = GetLineEquation(new PointF(rect.Right - arrowWidth, rect.Y), new PointF(rect.Right, rect.CenterY()));
			line1 = GetParallelLine(line1, rect.X, rect.Y + midY);
			var point = new PointF(GetLineX(line1, rect.CenterY()), rect.CenterY());
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + midY, rect.Right - arrowWidth, rect.Y + midY);
				path.AddLine(rect.Right - arrowWidth, rect.Y + midY, rect.Right - arrowWidth, rect.Y);
				path.AddLine(rect.Right - arrowWidth, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.Right - arrowWidth, rect.Bottom - midY);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - midY, rect.X, rect.Bottom - midY);
				path.AddLine(rect.X, rect.Bottom - midY, point.X, point.Y);
				path.AddLine(point.X, point.Y, rect.X, rect.Y + midY);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawBentUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// arrowWidth insets the stem from both sides, and arrowHeight is how far below the top
			// the head's base sits. The head spans the full width, with its tip at rect.CenterX()
			// on the top edge, so the stem is width - 2·arrowWidth wide.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + arrowWidth, rect.Bottom, rect.X + arrowWidth, rect.Y + arrowHeight);
				path.AddLine(rect.X + arrowWidth, rect.Y + arrowHeight, rect.X, rect.Y + arrowHeight);
				path.AddLine(rect.X, rect.Y + arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.Y + arrowHeight);
				path.AddLine(rect.Right, rect.Y + arrowHeight, rect.Right - arrowWidth, rect.Y + arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.Y + arrowHeight, rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.X + arrowWidth, rect.Bottom);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawLeftRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// The heads reach rect.X and rect.Right at rect.CenterY(), with their bases at
			// rect.CenterX() ± arrowWidth spanning the full height. arrowHeight insets the shaft
			// from the top and bottom.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y + arrowHeight, rect.CenterX() - arrowWidth, rect.Y);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - arrowWidth, rect.Bottom);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom, rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight, rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight, rect.CenterX() + arrowWidth, rect.Bottom);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + arrowWidth, rect.Y);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y, rect.CenterX() + arrowWidth, rect.Y + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y + arrowHeight, rect.CenterX() - arrowWidth, rect.Y + arrowHeight);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawUpDownArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Vertical counterpart of DrawLeftRightArrow. The head bases sit at rect.CenterY() ±
			// arrowHeight and span the full width, and arrowWidth insets the shaft from each side.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + arrowWidth, rect.CenterY() - arrowHeight, rect.X, rect.CenterY() - arrowHeight);
				path.AddLine(rect.X, rect.CenterY() - arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY() - arrowHeight);
				path.AddLine(rect.Right, rect.CenterY() - arrowHeight, rect.Right - arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.CenterY() - arrowHeight, rect.Right - arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.CenterY() + arrowHeight, rect.Right, rect.CenterY() + arrowHeight);
				path.AddLine(rect.Right, rect.CenterY() + arrowHeight, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY() + arrowHeight);
				path.AddLine(rect.X, rect.CenterY() + arrowHeight, rect.X + arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.X + arrowWidth, rect.CenterY() + arrowHeight, rect.X + arrowWidth, rect.CenterY() - arrowHeight);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawLeftUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// The horizontal head's base lies at x = X + 2·arrowWidth, spanning Bottom -
			// arrowHeight to Bottom, with its tip at X. The vertical head's base lies at y = Y +
			// 2·arrowHeight, spanning Right - arrowWidth to Right, with its tip at Right -
			// arrowWidth/2 on the top edge.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - arrowHeight, rect.X + 2 * arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.X + 2 * arrowWidth, rect.Bottom - arrowHeight, rect.X + 2 * arrowWidth, rect.Bottom);
				path.AddLine(rect.X + 2 * arrowWidth, rect.Bottom, rect.X, rect.Bottom - arrowHeight / 2);
				path.AddLine(rect.X, rect.Bottom - arrowHeight / 2, rect.X + 2 * arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom - arrowHeight, rect.Right - arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.Y + 2 * arrowHeight, rect.Right, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.Right, rect.Y + 2 * arrowHeight, rect.Right - arrowWidth / 2, rect.Y);
				path.AddLine(rect.Right - arrowWidth / 2, rect.Y, rect.Right - arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.Y + 2 * arrowHeight, rect.Right - arrowWidth, rect.Bottom - arrowHeight);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawLeftRightUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Two bottom heads have their bases at rect.CenterX() ± arrowWidth and their tips at X
			// and Right, at Bottom - arrowHeight/2. The top head's base lies at Y + 2·arrowHeight,
			// spanning rect.CenterX() ± 2·arrowWidth, with its tip at the top middle.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight, rect.CenterX() + arrowWidth, rect.Bottom);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom, rect.Right, rect.Bottom - arrowHeight / 2);
				path.AddLine(rect.Right, rect.Bottom - arrowHeight / 2, rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight, rect.CenterX() - arrowWidth, rect.Bottom);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom, rect.X, rect.Bottom - arrowHeight / 2);
				path.AddLine(rect.X, rect.Bottom - arrowHeight / 2, rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight, rect.CenterX() + arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() + 2 * arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() + 2 * arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() - 2 * arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() - 2 * arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() - arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawQuadArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// The horizontal arms have half-thickness arrowHeight, and their heads span
			// ±2·arrowHeight and are 2·arrowWidth deep. The vertical arms swap the roles:
			// half-thickness arrowWidth and heads 2·arrowHeight deep. The outline is traced
			// clockwise from the right arm's upper edge as one 24-segment figure.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight, rect.Right - 2 * arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.Right - 2 * arrowWidth, rect.CenterY() - arrowHeight, rect.Right - 2 * arrowWidth, rect.CenterY() - 2 * arrowHeight);
				path.AddLine(rect.Right - 2 * arrowWidth, rect.CenterY() - 2 * arrowHeight, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - 2 * arrowWidth, rect.CenterY() + 2 * arrowHeight);
				path.AddLine(rect.Right - 2 * arrowWidth, rect.CenterY() + 2 * arrowHeight, rect.Right - 2 * arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.Right - 2 * arrowWidth, rect.CenterY() + arrowHeight, rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight, rect.CenterX() + arrowWidth, rect.Bottom - 2 * arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom - 2 * arrowHeight, rect.CenterX() + 2 * arrowWidth, rect.Bottom - 2 * arrowHeight);
				path.AddLine(rect.CenterX() + 2 * arrowWidth, rect.Bottom - 2 * arrowHeight, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() - 2 * arrowWidth, rect.Bottom - 2 * arrowHeight);
				path.AddLine(rect.CenterX() - 2 * arrowWidth, rect.Bottom - 2 * arrowHeight, rect.CenterX() - arrowWidth, rect.Bottom - 2 * arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom - 2 * arrowHeight, rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight, rect.X + 2 * arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.X + 2 * arrowWidth, rect.CenterY() + arrowHeight, rect.X + 2 * arrowWidth, rect.CenterY() + 2 * arrowHeight);
				path.AddLine(rect.X + 2 * arrowWidth, rect.CenterY() + 2 * arrowHeight, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + 2 * arrowWidth, rect.CenterY() - 2 * arrowHeight);
				path.AddLine(rect.X + 2 * arrowWidth, rect.CenterY() - 2 * arrowHeight, rect.X + 2 * arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.X + 2 * arrowWidth, rect.CenterY() - arrowHeight, rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight, rect.CenterX() - arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() - 2 * arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() - 2 * arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + 2 * arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() + 2 * arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() + arrowWidth, rect.Y + 2 * arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y + 2 * arrowHeight, rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutLeftArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// The box runs from X + arrowWidth to Right. A point on its left edge, with base
			// rect.CenterY() ± arrowHeight, reaches out to rect.X.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.Right, rect.Y, rect.X + arrowWidth, rect.Y);
				path.AddLine(rect.X + arrowWidth, rect.Y, rect.X + arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.X + arrowWidth, rect.CenterY() - arrowHeight, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.X + arrowWidth, rect.CenterY() + arrowHeight, rect.X + arrowWidth, rect.Bottom);
				path.AddLine(rect.X + arrowWidth, rect.Bottom, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.Right, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawCalloutLeftArrow: the box runs from X to Right - arrowWidth, and the
			// point reaches rect.Right.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - arrowWidth, rect.Y);
				path.AddLine(rect.Right - arrowWidth, rect.Y, rect.Right - arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.CenterY() - arrowHeight, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.Right - arrowWidth, rect.CenterY() + arrowHeight, rect.Right - arrowWidth, rect.Bottom);
				path.AddLine(rect.Right - arrowWidth, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// The box lies below Y + arrowHeight. A point with base rect.CenterX() ± arrowWidth
			// reaches up to the top edge.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + arrowHeight);
				path.AddLine(rect.X, rect.Y + arrowHeight, rect.CenterX() - arrowWidth, rect.Y + arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y + arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + arrowWidth, rect.Y + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y + arrowHeight, rect.Right, rect.Y + arrowHeight);
				path.AddLine(rect.Right, rect.Y + arrowHeight, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutDownArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawCalloutUpArrow: the box lies above Bottom - arrowHeight, and the point
			// reaches the bottom edge.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.X, rect.Bottom - arrowHeight);
				path.AddLine(rect.X, rect.Bottom - arrowHeight, rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.Bottom - arrowHeight, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom - arrowHeight, rect.Right, rect.Bottom - arrowHeight);
				path.AddLine(rect.Right, rect.Bottom - arrowHeight, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutLeftRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// A central band between rect.CenterX() ± arrowWidth spans the full height. Points
			// reach out to rect.X and rect.Right, each with base rect.CenterY() ± arrowHeight.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.CenterX() - arrowWidth, rect.Y, rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight, rect.CenterX() - arrowWidth, rect.Bottom);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Bottom, rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight, rect.CenterX() + arrowWidth, rect.Y);
				path.AddLine(rect.CenterX() + arrowWidth, rect.Y, rect.CenterX() - arrowWidth, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawCalloutQuadArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Sixteen segments around the center, with tips at the four edge midpoints. Between
			// the tips, notches are built from arrowWidth, arrowHeight and their halves.
			float arrowWidth = rect.Width * adjustValues[0].RawValue / 100000;
			float arrowHeight = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight, rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight / 2);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() - arrowHeight / 2, rect.CenterX() - arrowWidth / 2, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth / 2, rect.CenterY() - arrowHeight, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + arrowWidth / 2, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth / 2, rect.CenterY() - arrowHeight, rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight / 2);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight / 2, rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() - arrowHeight, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight, rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight / 2);
				path.AddLine(rect.CenterX() + arrowWidth, rect.CenterY() + arrowHeight / 2, rect.CenterX() + arrowWidth / 2, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() + arrowWidth / 2, rect.CenterY() + arrowHeight, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() - arrowWidth / 2, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth / 2, rect.CenterY() + arrowHeight, rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight / 2);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight / 2, rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight);
				path.AddLine(rect.CenterX() - arrowWidth, rect.CenterY() + arrowHeight, rect.X, rect.CenterY());
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawBentArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// t is the corner radius and head size, from the shorter side. The path starts with a
			// quarter arc at the top-left corner, and no CloseFigure is called, so the outline
			// stays open.
			float t = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, 2 * t, 2 * t, 180, 90);
				path.AddLine(rect.X + t, rect.Y, rect.Right - t, rect.Y);
				path.AddLine(rect.Right - t, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right - t, rect.Y + t);
				path.AddLine(rect.Right - t, rect.Y + t, rect.Right - t, rect.Y);
				g.DrawPath(pen, path);
			}
		}

		private void DrawUTurnArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// vt comes from the shorter side and ht is half of it. The path is the top half of an
			// ellipse whose size is reduced by 2·vt, followed by three head lines near rect.Right
			// at rect.CenterY(); it stays open.
			float vt = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float ht = vt * 0.5f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Width - 2 * vt, rect.Height - 2 * vt, 180, 180);
				path.AddLine(rect.Right - vt, rect.CenterY(), rect.Right, rect.CenterY() - ht);
				path.AddLine(rect.Right, rect.CenterY() - ht, rect.Right - vt, rect.CenterY());
				path.AddLine(rect.Right - vt, rect.CenterY(), rect.Right, rect.CenterY() + ht);
				g.DrawPath(pen, path);
			}
		}

		private void DrawCircularRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// r is half the shorter side, and vt, 30% of r, is the length of the head stroke. The
			// arc sweeps 300 from 0. The head stroke goes out from a point on a circle of radius r
			// at a fixed radian angle and back again.
			float r = Math.Min(rect.Width, rect.Height) / 2;
			float vt = r * 0.3f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, 0, 300);

				PointF metrix1 = new PointF(rect.CenterX() + r * (float)Math.Cos(5.235987755982989), rect.CenterY() + r * (float)Math.Sin(5.235987755982989));
				path.AddLine(metrix1.X, metrix1.Y,
					metrix1.X + vt * (float)Math.Cos(3.6651914291880923), metrix1.Y + vt * (float)Math.Sin(3.6651914291880923));
				path.AddLine(metrix1.X + vt * (float)Math.Cos(3.6651914291880923), metrix1.Y + vt * (float)Math.Sin(3.6651914291880923),
					metrix1.X, metrix1.Y);
				g.DrawPath(pen, path);
			}
		}

		private void DrawCircularLeftArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawCircularRightArrow: it starts at 180 and sweeps -300, with the head
			// stroke at another fixed angle.
			float r = Math.Min(rect.Width, rect.Height) / 2;
			float vt = r * 0.3f;

			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, 180, -300);

				PointF metrix2 = new PointF(rect.CenterX() + r * (float)Math.Cos(-2.0943951023931953), rect.CenterY() + r * (float)Math.Sin(-2.0943951023931953));
				path.AddLine(metrix2.X, metrix2.Y,
					metrix2.X + vt * (float)Math.Cos(-0.5235987755982988), metrix2.Y + vt * (float)Math.Sin(-0.5235987755982988));
				path.AddLine(metrix2.X + vt * (float)Math.Cos(-0.5235987755982988), metrix2.Y + vt * (float)Math.Sin(-0.5235987755982988),
					metrix2.X, metrix2.Y);
				g.DrawPath(pen, path);
			}
		}

		void DrawCurvedRightArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// vt is a fraction of the width. The Bezier from bottom-left to the middle of the
			// right edge has control points vt in from each side on the top edge. The head is
			// drawn as open lines around the tip.
			float vt = rect.Width * adjustValues[0].RawValue / 100000;
			float ht = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddBezier(rect.X, rect.Bottom, rect.X + vt, rect.Y, rect.Right - vt, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - vt, rect.Y);
				path.AddLine(rect.Right - vt, rect.Y, rect.Right - vt / 2, rect.CenterY());
				path.AddLine(rect.Right - vt / 2, rect.CenterY(), rect.Right - vt, rect.Bottom);
				path.AddLine(rect.Right - vt, rect.Bottom, rect.Right, rect.CenterY());
				g.DrawPath(pen, path);
			}
		}
		void DrawCurvedLeftArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawCurvedRightArrow, running from bottom-right to the middle of the left
			// edge.
			float vt = rect.Width * adjustValues[0].RawValue / 100000;
			float ht = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddBezier(rect.Right, rect.Bottom, rect.Right - vt, rect.Y, rect.X + vt, rect.Y, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + vt, rect.Y);
				path.AddLine(rect.X + vt, rect.Y, rect.X + vt / 2, rect.CenterY());
				path.AddLine(rect.X + vt / 2, rect.CenterY(), rect.X + vt, rect.Bottom);
				path.AddLine(rect.X + vt, rect.Bottom, rect.X, rect.CenterY());
				g.DrawPath(pen, path);
			}
		}

		void DrawCurvedUpArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// ht is a fraction of the height. The Bezier runs from the bottom-right corner to the
			// top middle, with both control points on the left edge, ht from the bottom and ht
			// from the top; the head lines sit within ht of the top.
			float vt = rect.Width * adjustValues[0].RawValue / 100000;
			float ht = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddBezier(rect.Right, rect.Bottom, rect.X, rect.Bottom - ht, rect.X, rect.Y + ht, rect.CenterX(), rect.Y);
				path.AddLine(rect.CenterX(), rect.Y, rect.X, rect.Y + ht);
				path.AddLine(rect.X, rect.Y + ht, rect.CenterX(), rect.Y + ht / 2);
				path.AddLine(rect.CenterX(), rect.Y + ht / 2, rect.Right, rect.Y + ht);
				path.AddLine(rect.Right, rect.Y + ht, rect.CenterX(), rect.Y);
				g.DrawPath(pen, path);
			}
		}

		void DrawCurvedDownArrow(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawCurvedUpArrow, from the top-right corner down to the bottom middle.
			float vt = rect.Width * adjustValues[0].RawValue / 100000;
			float ht = rect.Height * adjustValues[1].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddBezier(rect.Right, rect.Y, rect.X, rect.Y + ht, rect.X, rect.Bottom - ht, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - ht);
				path.AddLine(rect.X, rect.Bottom - ht, rect.CenterX(), rect.Bottom - ht / 2);
				path.AddLine(rect.CenterX(), rect.Bottom - ht / 2, rect.Right, rect.Bottom - ht);
				path.AddLine(rect.Right, rect.Bottom - ht, rect.CenterX(), rect.Bottom);
				g.DrawPath(pen, path);
			}
		}

		private void DrawCube(Graphics g, Pen pen, RectangleF rect)
		{
			// t is the depth offset, from the height, and it is used on both axes. The front face
			// is the box minus t on the right and at the top, and the back face is shifted right
			// and up by t. Height 100 with raw 25000 gives t = 25.
			float t = rect.Height * adjustValues[0].RawValue / 100000;
			// Both edge pens are built here with width 1, so the caller's pen and lineWidth don't
			// affect this shape; the dashed p2 marks the hidden edges.
			Pen p1 = new Pen(Color.Black, 1);
			Pen p2 = new Pen(Color.Black, 1);
			p2.DashPattern = new float[] { 10, 4 };
			using (var path = new GraphicsPath())
			{
				// Dashed path: the three edges that meet at the hidden back corner (X + t, Bottom
				// - t).
				path.AddLine(rect.X + t, rect.Y, rect.X + t, rect.Bottom - t);
				path.AddLine(rect.X + t, rect.Bottom - t, rect.Right, rect.Bottom - t);
				path.AddLine(rect.X + t, rect.Bottom - t, rect.X, rect.Bottom);
				g.DrawPath(p2, path);
			}
			using (var path = new GraphicsPath())
			{
				// Solid path: the front face rectangle, then the top face and right side as one
				// open figure.
				path.AddRectangle(new RectangleF(rect.X, rect.Y + t, rect.Width - t, rect.Height - t));
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + t, rect.X + t, rect.Y);
				path.AddLine(rect.X + t, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right - t, rect.Y + t);
				path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - t);
				path.AddLine(rect.Right - t, rect.Bottom, rect.Right - t, rect.Y + t);
				g.DrawPath(p1, path);
			}
			// The two pens aren't in using blocks, so they are released here, after both paths are
			// drawn.
			p1.Dispose();
			p2.Dispose();
		}

		private void DrawCylinder(Graphics g, Pen pen, RectangleF rect)
		{
			// ss is the half-height of the end ellipses: height times raw / 200000. Height 100
			// with raw 25000 gives ss = 12.5 and ellipses 25 tall.
			float ss = rect.Height * adjustValues[0].RawValue / (100000 * 2);
			Pen p1 = new Pen(Color.Black, 1);
			Pen p2 = new Pen(Color.Black, 1);
			p2.DashPattern = new float[] { 10, 4 };
			using (var path = new GraphicsPath())
			{
				// The far half of the bottom ellipse (from 180, sweep 180) is dashed as a hidden
				// edge.
				path.AddArc(rect.X, rect.Bottom - 2 * ss, rect.Width, ss * 2, 180, 180);
				g.DrawPath(p2, path);
			}
			using (var path = new GraphicsPath())
			{
				// Solid outline: the near half of the bottom ellipse, the left side, the far half
				// of the top ellipse, and the right side as its own figure. The near half of the
				// top ellipse follows in a third path, so the top cap appears as a full ellipse.
				path.AddArc(rect.X, rect.Bottom - 2 * ss, rect.Width, ss * 2, 0, 180);
				path.AddLine(rect.X, rect.Y + ss, rect.X, rect.Bottom - ss);
				path.AddArc(rect.X, rect.Y, rect.Width, ss * 2, 180, 180);
				path.StartFigure();
				path.AddLine(rect.Right, rect.Y + ss, rect.Right, rect.Bottom - ss);
				g.DrawPath(p1, path);
			}
			using (var path = new GraphicsPath())
			{
				path.AddArc(rect.X, rect.Y, rect.Width, ss * 2, 0, 180);
				g.DrawPath(p1, path);
			}
			p1.Dispose();
			p2.Dispose();
		}

		private void DrawLightningBolt(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// Six points at fixed fractions of the box; no adjust values are read.
				path.AddLine(rect.CenterX(), rect.Y, rect.X + rect.Width * 0.25f, rect.CenterY());
				path.AddLine(rect.X + rect.Width * 0.25f, rect.CenterY(), rect.CenterX() - rect.Width * 0.10f, rect.CenterY());
				path.AddLine(rect.CenterX() - rect.Width * 0.10f, rect.CenterY(), rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.CenterX() + rect.Width * 0.20f, rect.CenterY() + rect.Height * 0.20f);
				path.AddLine(rect.CenterX() + rect.Width * 0.20f, rect.CenterY() + rect.Height * 0.20f, rect.CenterX(), rect.CenterY() + rect.Height * 0.20f);
				path.AddLine(rect.CenterX(), rect.CenterY() + rect.Height * 0.20f, rect.Right, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawHeart(Graphics g, Pen pen, RectangleF rect)
		{
			float centerX = rect.CenterX();
			float centerY = rect.CenterY();
			// Sized by half the shorter side, so the heart keeps its proportions and stays
			// centered on a stretched box. Two mirrored Beziers meet at the bottom point (centerX,
			// centerY + smSide) and at the dip (centerX, centerY - smSide/4).
			float smSide = Math.Min(rect.Width, rect.Height) / 2;

			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddBezier(centerX, centerY + smSide, centerX - smSide, centerY, centerX - smSide, centerY - smSide / 2, centerX, centerY - smSide / 4);
				path.AddBezier(centerX, centerY - smSide / 4, centerX + smSide, centerY - smSide / 2, centerX + smSide, centerY, centerX, centerY + smSide);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawSun(Graphics g, Pen pen, RectangleF rect)
		{
			// offset is the disc's horizontal radius, and offsetY scales it to the height. Width
			// 200, height 100 and raw 25000 give offset 100 - 50 = 50 and offsetY 100·50/200 = 25.
			float offset = rect.Width / 2 - rect.Width * adjustValues[0].RawValue / 100000;
			float offsetY = rect.Height * offset / rect.Width;
			// offsetY is derived before these fallbacks run, so each radius is checked on its own.
			// When raw is 50000 or more, a radius at or below zero is reset to a quarter of its
			// dimension.
			if (offset <= 0) offset = rect.Width / 4;
			if (offsetY <= 0) offsetY = rect.Height / 4;
			PointF[] p1 = new PointF[8];
			PointF[] p2 = new PointF[8];

			float angle = 0f;
			// p1 holds the 8 ray tips on the box's inscribed ellipse, at π/4 steps from 0. p2
			// holds 8 points on the disc's ellipse, each turned a further π/8 so it lies between
			// two tips.
			for (int i = 0; i < 8; i++)
			{
				float sin = (float)Math.Sin(angle);
				float cos = (float)Math.Cos(angle);
				float sinHalf = (float)Math.Sin(angle + (float)Math.PI / 8f);
				float cosHalf = (float)Math.Cos(angle + (float)Math.PI / 8f);
				p1[i] = new PointF(rect.CenterX() + rect.Width * cos / 2, rect.CenterY() + rect.Height * sin / 2);
				p2[i] = new PointF(rect.CenterX() + offset * cosHalf, rect.CenterY() + offsetY * sinHalf);

				angle += (float)Math.PI / 4f;
			}
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddEllipse(rect.CenterX() - offset, rect.CenterY() - offsetY, offset * 2, offsetY * 2);
				path.CloseFigure();
				for (int j = 0; j < 8; j++)
				{
					// Each ray is a closed triangle from tip p1[j] to 74% of the way toward
					// p2[prev] and 74% of the way toward p2[j], the disc points on either side.
					// prev wraps around, so ray 0 uses p2[7].
					int prev = j == 0 ? 7 : j - 1;
					PointF point1 = new PointF(p2[prev].X - p1[j].X, p2[prev].Y - p1[j].Y);
					PointF point2 = new PointF(p2[j].X - p1[j].X, p2[j].Y - p1[j].Y);
					path.StartFigure();
					path.AddLine(p1[j].X, p1[j].Y, p1[j].X + 0.74f * point1.X, p1[j].Y + 0.74f * point1.Y);
					path.AddLine(p1[j].X + 0.74f * point1.X, p1[j].Y + 0.74f * point1.Y, p1[j].X + 0.74f * point2.X, p1[j].Y + 0.74f * point2.Y);
					path.CloseFigure();
				}
				g.DrawPath(pen, path);
			}
		}

		private void DrawMoon(Graphics g, Pen pen, RectangleF rect)
		{
			// drop is the inner ellipse's half-width. Width 100 with raw 50000 gives 50. The floor
			// of 1 keeps the inner arc's box from collapsing to zero width.
			float drop = rect.Width - rect.Width * adjustValues[0].RawValue / 100000;
			if (drop < 1) drop = 1;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// Outer edge: the left half of an ellipse twice the box width, whose box starts at
				// rect.X, so that half fills the box. Inner edge: an ellipse 2·drop wide centered
				// on rect.Right, traced from top to bottom with a negative sweep.
				path.AddArc(rect.Right - rect.Width, rect.CenterY() - rect.Height / 2, rect.Width * 2, rect.Height, 90, 180);
				path.AddArc(rect.Right - drop, rect.CenterY() - rect.Height / 2, drop * 2, rect.Height, 270, -180);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawFace(Graphics g, Pen pen, RectangleF rect)
		{
			// offset is the mouth's curve depth, as a fraction of the height.
			float offset = rect.Height * adjustValues[0].RawValue / 100000;
			// The mouth passes through p1 and p2, a quarter in from each side and a quarter up
			// from the bottom, and through p3 midway between them, moved by offset along y.
			// FitCircleToPoints returns the circle through all three. An offset of 0 makes them
			// collinear, the fit returns radius 0, and the mouth is left out.
			PointF p1 = new PointF(rect.X + rect.Width / 4, rect.Bottom - rect.Height / 4);
			PointF p2 = new PointF(rect.X + 3 * rect.Width / 4, rect.Bottom - rect.Height / 4);
			PointF p3 = new PointF((p1.X + p2.X) / 2, p1.Y + offset);
			CircleFit fit = FitCircleToPoints(p1.X, p1.Y, p3.X, p3.Y, p2.X, p2.Y);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
				path.CloseFigure();
                if (fit.Radius > 0)
                {
					// sign follows the offset's sign and defaults to 1. The arc's center is moved
					// against it by half a radius, and both end angles are pulled 3 degrees
					// inward. The second AddArc angle argument is a sweep (angle2 minus angle1),
					// not an end angle.
					var sign = Math.Sign(offset);
					if (sign == 0) sign = 1;
					float smiledCircleCenterY = fit.CenterY - sign * fit.Radius * 0.5f;
					float smiledTrangleEdge = 3;
					float smiledAngle1deg = (float)(Math.Atan2(p1.Y - smiledCircleCenterY, p1.X - fit.CenterX) * 180 / Math.PI) + sign * smiledTrangleEdge;
					float smiledAngle2deg = (float)(Math.Atan2(p2.Y - smiledCircleCenterY, p2.X - fit.CenterX) * 180 / Math.PI) - sign * smiledTrangleEdge - smiledAngle1deg;
					path.StartFigure();
					path.AddArc(fit.CenterX - fit.Radius, smiledCircleCenterY - fit.Radius, fit.Radius * 2, fit.Radius * 2, smiledAngle1deg, smiledAngle2deg);
				}
				path.StartFigure();
				// The eyes are ellipses 12% of the box in width and height, centered 35% in from
				// the left and from the right and 35% down from the top.
				path.AddEllipse(rect.X + rect.Width * 0.35f - rect.Width * 0.06f, rect.Y + rect.Height * 0.35f - rect.Height * 0.06f, rect.Width * 0.06f * 2, rect.Height * 0.06f * 2);
				path.StartFigure();
				path.AddEllipse(rect.Right - rect.Width * 0.35f - rect.Width * 0.06f, rect.Y + rect.Height * 0.35f - rect.Height * 0.06f, rect.Width * 0.06f * 2, rect.Height * 0.06f * 2);

				g.DrawPath(pen, path);
			}
		}
		/// <summary>
		/// Circle through three points. The center solves the two perpendicular-bisector equations
		/// by Cramer's rule, using a, b, c and d as the chord vectors. Example: (0, 0), (1, 1), (2,
		/// 0) give a = 1, b = 1, c = 1, d = -1, denominator -4, center (1, 0) and radius 1.
		/// </summary>
		static CircleFit FitCircleToPoints(float x1, float y1,
									float x2, float y2,
									float x3, float y3)
		{
			float a = x2 - x1;
			float b = y2 - y1;
			float c = x3 - x2;
			float d = y3 - y2;

			float denominator = 2 * (a * d - b * c);
			// Points whose |denominator| is below 1e-4 count as collinear and return the midpoint
			// of the first and third points with radius 0. The threshold is absolute, so it does
			// not scale with the coordinates.
			if (Math.Abs(denominator) < 1e-4f)
			{
				return new CircleFit
				{
					CenterX = (x1 + x3) / 2,
					CenterY = (y1 + y3) / 2,
					Radius = 0
				};
			}

			float x1sq = x1 * x1 + y1 * y1;
			float x2sq = x2 * x2 + y2 * y2;
			float x3sq = x3 * x3 + y3 * y3;

			float ux = (d * (x2sq - x1sq) - b * (x3sq - x2sq)) / denominator;
			float uy = (a * (x3sq - x2sq) - c * (x2sq - x1sq)) / denominator;
			float radius = (float)Math.Sqrt((x1 - ux) * (x1 - ux) + (y1 - uy) * (y1 - uy));

			return new CircleFit { CenterX = ux, CenterY = uy, Radius = radius };
		}

		private void DrawExplosion8(Graphics g, Pen pen, RectangleF rect)
		{
			// Sixteen points, one every π/8 from angle 0, alternate between radius smiSide (half
			// the shorter side) and half of that. The result is 8 spikes on a circle centered in
			// the box, whatever the box's aspect.
			float smiSide = Math.Min(rect.Width, rect.Height) / 2;

			PointF[] ps = new PointF[16];
			for (int i = 0; i < 16; i++)
			{
				float angle = (float)(i * Math.PI / 8);
				float r = (i % 2 == 0) ? smiSide : smiSide * 0.5f;
				ps[i] = new PointF(
					rect.CenterX() + r * (float)Math.Cos(angle),
					rect.CenterY() + r * (float)Math.Sin(angle)
				);
			}
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLines(ps);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawExplosion14(Graphics g, Pen pen, RectangleF rect)
		{
			// Same construction as DrawExplosion8 with 28 points every π/14 and an inner radius of
			// 0.4·smiSide, giving 14 spikes.
			float smiSide = Math.Min(rect.Width, rect.Height) / 2;

			PointF[] ps = new PointF[28];
			for (int i = 0; i < 28; i++)
			{
				float angle = (float)(i * Math.PI / 14);
				float r = (i % 2 == 0) ? smiSide : smiSide * 0.4f;
				ps[i] = new PointF(
					rect.CenterX() + r * (float)Math.Cos(angle),
					rect.CenterY() + r * (float)Math.Sin(angle)
				);
			}
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLines(ps);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawBeveledRect(Graphics g, Pen pen, RectangleF rect)
		{
			// Equal chamfers of cornerOffset on all four corners, giving an octagonal outline; no
			// inner bevel face is drawn.
			float cornerOffset = Math.Min(rect.Width, rect.Height) * this.adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + cornerOffset, rect.Y, rect.Right - cornerOffset, rect.Y);
				path.AddLine(rect.Right - cornerOffset, rect.Y, rect.Right, rect.Y + cornerOffset);
				path.AddLine(rect.Right, rect.Y + cornerOffset, rect.Right, rect.Bottom - cornerOffset);
				path.AddLine(rect.Right, rect.Bottom - cornerOffset, rect.Right - cornerOffset, rect.Bottom);
				path.AddLine(rect.Right - cornerOffset, rect.Bottom, rect.X + cornerOffset, rect.Bottom);
				path.AddLine(rect.X + cornerOffset, rect.Bottom, rect.X, rect.Bottom - cornerOffset);
				path.AddLine(rect.X, rect.Bottom - cornerOffset, rect.X, rect.Y + cornerOffset);
				path.AddLine(rect.X, rect.Y + cornerOffset, rect.X + cornerOffset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawFoldedCornerRect(Graphics g, Pen pen, RectangleF rect)
		{
			// foldSize cuts the top-right corner. The second figure draws the fold as an open L
			// from the cut's start, down foldSize and across to the right edge.
			float foldSize = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				// 绘制主矩形
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - foldSize, rect.Y);
				path.AddLine(rect.Right - foldSize, rect.Y, rect.Right, rect.Y + foldSize);
				path.AddLine(rect.Right, rect.Y + foldSize, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);

				// 绘制折角线
				path.StartFigure();
				path.AddLine(rect.Right - foldSize, rect.Y, rect.Right - foldSize, rect.Y + foldSize);
				path.AddLine(rect.Right - foldSize, rect.Y + foldSize, rect.Right, rect.Y + foldSize);
				g.DrawPath(pen, path);
			}
		}

		private void DrawFrame(Graphics g, Pen pen, RectangleF rect)
		{
			// width is the border thickness, from the shorter side, and the inner rectangle is
			// inset by it on every side. A 100 by 100 box with raw 12500 leaves a 75 by 75
			// opening.
			float width = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				// 外矩形
				path.AddRectangle(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
				// 内矩形（沿对角线偏移）
				path.AddRectangle(new RectangleF(
					rect.X + width,
					rect.Y + width,
					rect.Width - 2 * width,
					rect.Height - 2 * width
				));
				g.DrawPath(pen, path);
			}
		}

		private void DrawHalfFrame(Graphics g, Pen pen, RectangleF rect)
		{
			// vert is the top arm's thickness, and offxPath is the left arm's. The inner corner
			// points are placed on the anti-diagonal from top-right to bottom-left, which gives
			// the angled arm ends.
			float side = Math.Min(rect.Width, rect.Height);
			float vert = side * adjustValues[0].RawValue / 100000;
			// Count is above 1 only when data reaches index 10; otherwise the left arm reuses the
			// top arm's thickness.
			float offxPath = adjustValues.Count > 1 ? (side * adjustValues[1].RawValue / 100000) : vert;
			float[] p0 = GetLineEquation(new PointF(rect.Right, rect.Y), new PointF(rect.X, rect.Bottom));
			float xinnerx = GetLineX(p0, rect.Y + vert);
			// Example on a 0, 0, 100, 100 box with both thicknesses 20: the anti-diagonal is x + y
			// = 100, so xinnerx = 80 and xinnery = 80. The outline is (0,0), (100,0), (80,20),
			// (20,20), (20,80), (0,100).
			float xinnery = GetLineY(p0, offxPath + rect.X);
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, xinnerx, rect.Y + vert);
				path.AddLine(xinnerx, rect.Y + vert, rect.X + offxPath, rect.Y + vert);
				path.AddLine(rect.X + offxPath, rect.Y + vert, rect.X + offxPath, xinnery);
				path.AddLine(rect.X + offxPath, xinnery, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawLShape(Graphics g, Pen pen, RectangleF rect)
		{
			float side = Math.Min(rect.Width, rect.Height);
			// y is where the foot starts below the top, and x sets the vertical arm's width as
			// width minus x. On a 100 by 100 box with both raws 40000, y = x = 60: the outline
			// runs (0,0), (40,0), (40,60), (100,60), (100,100), (0,100), giving a 40-wide arm and
			// a 40-tall foot.
			float y = rect.Height - side * adjustValues[0].RawValue / 100000;
			float x = rect.Width - (adjustValues.Count > 1 ? (side * adjustValues[1].RawValue / 100000) : (side * adjustValues[0].RawValue / 100000));
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right - x, rect.Y);
				path.AddLine(rect.Right - x, rect.Y, rect.Right - x, rect.Y + y);
				path.AddLine(rect.Right - x, rect.Y + y, rect.Right, rect.Y + y);
				path.AddLine(rect.Right, rect.Y + y, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawDiagonalStripe(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// The stripe's inner edge runs parallel to the bottom-left to top-right diagonal,
				// through (X, a). On a 0, 0, 100, 100 box with raw 50000, a = 50; the line x + y =
				// 50 meets the top at x = 50, and the outline is (50,0), (100,0), (0,100), (0,50).
				float[] p0 = GetLineEquation(new PointF(rect.X, rect.Bottom), new PointF(rect.Right, rect.Y));
				float a = rect.Y + rect.Height * adjustValues[0].RawValue / 100000;
				p0 = GetParallelLine(p0, rect.X, a);
				float x = GetLineX(p0, rect.Y);
				path.StartFigure();
				path.AddLine(x, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, a);
				path.AddLine(rect.X, a, x, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawChord(Graphics g, Pen pen, RectangleF rect)
		{
			// Same angle handling as DrawPie, but with no center point: CloseFigure adds the
			// straight chord between the arc's two ends.
			float startAngle = adjustValues[0].AngleValue * (float)Math.PI / 180;
			float endAngle = adjustValues[1].AngleValue * (float)Math.PI / 180;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, startAngle * 180 / (float)Math.PI, (endAngle - startAngle) * 180 / (float)Math.PI);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawArc(Graphics g, Pen pen, RectangleF rect)
		{
			// Open arc only, with the same start and sweep rule as DrawPie; nothing joins its
			// ends.
			float startAngle = adjustValues[0].AngleValue * (float)Math.PI / 180;
			float endAngle = adjustValues[1].AngleValue * (float)Math.PI / 180;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, startAngle * 180 / (float)Math.PI, (endAngle - startAngle) * 180 / (float)Math.PI);
				g.DrawPath(pen, path);
			}
		}
		public void DrawDoubleBracket(Graphics graphics, AdjustValue[] adjustValues,  RectangleF rect)
		{
			// Builds both brackets in one path, each in a box radius wide at its own side of rect,
			// so each corner curve spans that box's whole width.
			float radius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			var path = new GraphicsPath();
			DrawLeftBracketPath(path, radius, new RectangleF(rect.X, rect.Y, radius, rect.Height));
			DrawRightBracketPath(path, radius, new RectangleF(rect.Right - radius, rect.Y, radius, rect.Height));
			graphics.DrawPath(Pens.Black, path);
		}
		/// <summary>
		/// Appends an open left bracket to path and leaves stroking to the caller. The zero-length
		/// line puts the figure's first point at the top-right. A Bezier bends from there to the
		/// left edge radius below the top, a straight run goes down, and a mirrored Bezier goes out
		/// to the bottom-right.
		/// </summary>
		void DrawLeftBracketPath(GraphicsPath path, float radius, RectangleF rect)
		{
			path.StartFigure();
			path.AddLine(rect.Right, rect.Y, rect.Right, rect.Y);
			path.AddBezier(rect.Right, rect.Y, rect.X, rect.Y, rect.X, rect.Y + radius, rect.X, rect.Y + radius);
			path.AddLine(rect.X, rect.Y + radius, rect.X, rect.Bottom - radius);
			path.AddBezier(rect.X, rect.Bottom - radius, rect.X, rect.Bottom, rect.Right, rect.Bottom, rect.Right, rect.Bottom);
		}
		public void DrawLeftBracket(Graphics graphics, Pen pen, List<AdjustValue> adjustValues, RectangleF rect)
		{
			// radius comes from the shorter side. The bracket spans the full box, so on a box
			// wider than radius the top and bottom curves stretch across the whole width.
			float radius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			var path = new GraphicsPath();
			DrawLeftBracketPath(path, radius, rect);
			graphics.DrawPath(pen, path);
		}


		void DrawRightBracketPath(GraphicsPath path, float radius, RectangleF rect)
		{
			// Mirror of DrawLeftBracketPath: it starts at the top-left and bends toward the right
			// edge.
			path.StartFigure();
			path.AddLine(rect.X, rect.Y, rect.X, rect.Y);
			path.AddBezier(rect.X, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + radius, rect.Right, rect.Y + radius);
			path.AddLine(rect.Right, rect.Y + radius, rect.Right, rect.Bottom - radius);
			path.AddBezier(rect.Right, rect.Bottom - radius, rect.Right, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom);
		}
		public void DrawRightBracket(Graphics graphics, Pen pen, List<AdjustValue> adjustValues, RectangleF rect)
		{
			// Same radius rule as DrawLeftBracket, with the bracket facing right.
			float radius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			var path = new GraphicsPath();
			DrawRightBracketPath(path, radius, rect);
			graphics.DrawPath(pen, path);
		}

		void DrawLeftBrace(Graphics g, Pen pen, RectangleF rect)
		{
			// r comes from the shorter side, and shortR = 2r is the radius of every arc. The path
			// runs from the top-right, inset by r, curves down at rect.CenterX(), turns out to the
			// point at rect.X around rect.CenterY(), and mirrors down to the bottom. It is left
			// open.
			float side = Math.Min(rect.Width, rect.Height);
			float r = side * adjustValues[0].RawValue / 100000;
			float shortR = r * 2;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.Right - r, rect.Y, rect.CenterX(), rect.Y);
				path.AddArc(rect.CenterX() - shortR, rect.Y, shortR * 2, shortR * 2, -90, 90);
				path.AddLine(rect.CenterX() - shortR, rect.Y + shortR, rect.CenterX() - shortR, rect.CenterY() - shortR);
				path.AddArc(rect.X, rect.CenterY() - shortR, shortR * 2, shortR * 2, 180, -90);
				path.AddArc(rect.X, rect.CenterY(), shortR * 2, shortR * 2, 90, -90);
				path.AddLine(rect.CenterX() - shortR, rect.CenterY() + shortR, rect.CenterX() - shortR, rect.Bottom - shortR);
				path.AddArc(rect.CenterX() - shortR, rect.Bottom - shortR * 2, shortR * 2, shortR * 2, 180, 90);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.Right - r, rect.Bottom);
				g.DrawPath(pen, path);
			}
		}
		void DrawRightBrace(Graphics g, Pen pen, RectangleF rect)
		{
			// Mirror of DrawLeftBrace, with the point at rect.Right.
			float side = Math.Min(rect.Width, rect.Height);
			float r = side * adjustValues[0].RawValue / 100000;
			float shortR = r * 2;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + r, rect.Y, rect.CenterX(), rect.Y);
				path.AddArc(rect.CenterX(), rect.Y, shortR * 2, shortR * 2, -90, -90);
				path.AddLine(rect.CenterX() + shortR, rect.Y + shortR, rect.CenterX() + shortR, rect.CenterY() - shortR);
				path.AddArc(rect.Right - shortR * 2, rect.CenterY() - shortR, shortR * 2, shortR * 2, 0, 90);
				path.AddArc(rect.Right - shortR * 2, rect.CenterY(), shortR * 2, shortR * 2, -90, 90);
				path.AddLine(rect.CenterX() + shortR, rect.CenterY() + shortR, rect.CenterX() + shortR, rect.Bottom - shortR);
				path.AddArc(rect.CenterX(), rect.Bottom - shortR * 2, shortR * 2, shortR * 2, 0, 90);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X + r, rect.Bottom);
				g.DrawPath(pen, path);
			}
		}

		void DrawDoubleBracket(Graphics g, Pen pen, RectangleF rect)
		{
			// Two open, left-facing brackets with corners cut at equal legs of r. The inner
			// bracket is inset by rOut (1.5·r) on every side.
			float side = Math.Min(rect.Width, rect.Height);
			float r = side * adjustValues[0].RawValue / 100000;
			float rOut = r * 1.5f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.Right - r, rect.Y, rect.X + r, rect.Y);
				path.AddLine(rect.X + r, rect.Y, rect.X, rect.Y + r);
				path.AddLine(rect.X, rect.Y + r, rect.X, rect.Bottom - r);
				path.AddLine(rect.X, rect.Bottom - r, rect.X + r, rect.Bottom);
				path.AddLine(rect.X + r, rect.Bottom, rect.Right - r, rect.Bottom);
				path.StartFigure();
				path.AddLine(rect.Right - r - rOut, rect.Y + rOut, rect.X + r + rOut, rect.Y + rOut);
				path.AddLine(rect.X + r + rOut, rect.Y + rOut, rect.X + rOut, rect.Y + r + rOut);
				path.AddLine(rect.X + rOut, rect.Y + r + rOut, rect.X + rOut, rect.Bottom - r - rOut);
				path.AddLine(rect.X + rOut, rect.Bottom - r - rOut, rect.X + r + rOut, rect.Bottom - rOut);
				path.AddLine(rect.X + r + rOut, rect.Bottom - rOut, rect.Right - r - rOut, rect.Bottom - rOut);
				g.DrawPath(pen, path);
			}
		}

		void DrawDoubleBrace(Graphics g, Pen pen, RectangleF rect)
		{
			float side = Math.Min(rect.Width, rect.Height);
			// r here is twice the scaled adjust value. Each brace gets a box W/2 - r wide, leaving
			// a 2r gap around rect.CenterX() when that equals X + W/2.
			float r = side * (adjustValues[0].RawValue) / 100000 * 2;
			using (var path = new GraphicsPath())
			{
				DrawLeftBrace(g, pen, new RectangleF(rect.X, rect.Y, rect.Width / 2 - r, rect.Height));
				DrawRightBrace(g, pen, new RectangleF(rect.CenterX() + r, rect.Y, rect.Width / 2 - r, rect.Height));
			}
		}

		private void DrawPyramid(Graphics g, Pen pen, RectangleF rect)
		{
			// Needs three adjust values, so data must reach index 11. v places the apex along the
			// top edge. dy1 (from the width) and dy2 (from the height) set the hidden back corner
			// (X + dy1, Bottom - dy2) and the front corner Right - dy1.
			float dy1 = rect.Width * adjustValues[0].RawValue / 100000;
			float dy2 = rect.Height * adjustValues[1].RawValue / 100000;
			float v = rect.Width * adjustValues[2].RawValue / 100000;
			Pen p1 = new Pen(Color.Black, 1);
			Pen p2 = new Pen(Color.Black, 1);
			p2.DashPattern = new float[] { 10, 4 };
			// Dashed: the three edges meeting at the hidden back corner. The solid path then draws
			// the front face (apex, bottom-left, Right - dy1) and the right face.
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X + v, rect.Y, rect.X + dy1, rect.Bottom - dy2);
				path.AddLine(rect.X + dy1, rect.Bottom - dy2, rect.Right, rect.Bottom - dy2);
				path.StartFigure();
				path.AddLine(rect.X + dy1, rect.Bottom - dy2, rect.X, rect.Bottom);
				g.DrawPath(p2, path);
			}
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X + v, rect.Y, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.Right - dy1, rect.Bottom);
				path.AddLine(rect.Right - dy1, rect.Bottom, rect.X + v, rect.Y);
				path.StartFigure();
				path.AddLine(rect.X + v, rect.Y, rect.Right, rect.Bottom - dy2);
				path.AddLine(rect.Right, rect.Bottom - dy2, rect.Right - dy1, rect.Bottom);
				path.AddLine(rect.Right - dy1, rect.Bottom, rect.X + v, rect.Y);
				g.DrawPath(p1, path);
			}
			p1.Dispose();
			p2.Dispose();
		}

		private void DrawTetrahedron(Graphics g, Pen pen, RectangleF rect)
		{
			// Same inputs as DrawPyramid. The solid outline is the single triangle apex,
			// bottom-left, bottom-right; the dashed lines join the hidden corner to the apex, the
			// bottom-right and the bottom-left.
			float dy1 = rect.Width * adjustValues[0].RawValue / 100000;
			float dy2 = rect.Height * adjustValues[1].RawValue / 100000;
			float v = rect.Width * adjustValues[2].RawValue / 100000;
			Pen p1 = new Pen(Color.Black, 1);
			Pen p2 = new Pen(Color.Black, 1);
			p2.DashPattern = new float[] { 10, 4 };
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X + v, rect.Y, rect.X + dy1, rect.Bottom - dy2);
				path.AddLine(rect.X + dy1, rect.Bottom - dy2, rect.Right, rect.Bottom);
				path.StartFigure();
				path.AddLine(rect.X + dy1, rect.Bottom - dy2, rect.X, rect.Bottom);
				g.DrawPath(p2, path);
			}
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X + v, rect.Y, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X + v, rect.Y);
				g.DrawPath(p1, path);
			}
			p1.Dispose();
			p2.Dispose();
		}

		private void DrawCone(Graphics g, Pen pen, RectangleF rect)
		{
			// ss is the base ellipse's height, a fraction of the width. The back half is dashed
			// and the front half solid, and the two sides run from the ellipse's side points to
			// the top middle.
			float ss = rect.Width * adjustValues[0].RawValue / 100000;
			Pen p1 = new Pen(Color.Black, 1);
			Pen p2 = new Pen(Color.Black, 1);
			p2.DashPattern = new float[] { 10, 4 };
			using (var path = new GraphicsPath())
			{
				path.AddArc(rect.X, rect.Bottom - ss, rect.Width, ss, 180, 180);
				g.DrawPath(p2, path);
			}
			using (var path = new GraphicsPath())
			{
				path.AddArc(rect.X, rect.Bottom - ss, rect.Width, ss, 0, 180);
				path.AddLine(rect.X, rect.Bottom - ss / 2, rect.X + rect.Width / 2, rect.Y);
				path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Bottom - ss / 2);
				g.DrawPath(p1, path);
			}
			p1.Dispose();
			p2.Dispose();
		}
		private void DrawClouds(Graphics g, Pen pen, RectangleF rect)
		{
			// Four arcs of diameter 2·ss, where ss is a sixth of the shorter side, at fixed
			// positions; no adjust values are read. CloseFigure joins the last arc back to the
			// first.
			float ss = (Math.Min(rect.Width, rect.Height) / 6);
			using (var path = new GraphicsPath())
			{
				path.AddArc(rect.X, rect.CenterY() - ss, ss * 2, ss * 2, 90, 180);
				path.AddArc(rect.X + ss, rect.CenterY() - ss * 2, ss * 2, ss * 2, 180, -180);
				path.AddArc(rect.CenterX(), rect.CenterY() - ss * 1.5f, ss * 2, ss * 2, 180, -180);
				path.AddArc(rect.Right - ss * 3, rect.CenterY() - ss, ss * 2, ss * 2, 90, -180);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}
		private void DrawCross(Graphics g, Pen pen, RectangleF rect)
		{
			// Two overlapping bars of thickness ss, from the shorter side. Both rectangles are
			// stroked, so the square where they cross is outlined too.
			float ss = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				path.AddRectangle(new RectangleF(rect.X, rect.CenterY() - ss / 2, rect.Width, ss));
				path.AddRectangle(new RectangleF(rect.CenterX() - ss / 2, rect.Y, ss, rect.Height));
				g.DrawPath(pen, path);
			}
		}

		#region 流程图形状实现
		private void DrawProcessFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：过程
			using (var path = new GraphicsPath())
			{
				// Plain rectangle filling the box.
				path.AddRectangle(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
				g.DrawPath(pen, path);
			}
		}

		private void DrawDecisionFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：决策（菱形）
			using (var path = new GraphicsPath())
			{
				// Same outline as DrawDiamond.
				path.StartFigure();
				path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.CenterX(), rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawDataFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：数据（平行四边形）
			float offset = rect.Width * 0.2f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				// The top edge is shifted right by offset, 20% of the width, and the left edge
				// slants from the bottom-left corner up to it.
				path.AddLine(rect.X + offset, rect.Y, rect.Right + offset, rect.Y);
				path.AddLine(rect.Right + offset, rect.Y, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X + offset, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPredefinedProcessFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：预定义过程（带两条垂直线的矩形）
			float offset = rect.Width * 0.1f;
			using (var path = new GraphicsPath())
			{
				path.AddRectangle(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.X + offset, rect.Bottom);
				path.StartFigure();
				path.AddLine(rect.Right - offset, rect.Y, rect.Right - offset, rect.Bottom);
				g.DrawPath(pen, path);
			}
		}

		private void DrawInternalStorageFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：内部储存（带横线和垂直线的矩形）
			float offset = rect.Width * 0.1f;
			float heightOffset = rect.Height * 0.1f;
			using (var path = new GraphicsPath())
			{
				path.AddRectangle(new RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + heightOffset, rect.Right, rect.Y + heightOffset);
				path.StartFigure();
				path.AddLine(rect.X + offset, rect.Y, rect.X + offset, rect.Bottom);
				g.DrawPath(pen, path);
			}
		}

		/// <summary>
		/// Returns the y where the wavy bottom meets the right edge, Bottom - 0.22·height.
		/// DrawMultiDocumentFlow uses it to stop the back pages' right edges above the front page's
		/// wave.
		/// </summary>
		private float DrawDocumentFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：文档（带波浪底部的矩形）
			float offset = rect.Height * 0.22f;
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - offset);
				// The wave is one Bezier from the right edge at Bottom - offset to the left edge
				// at Bottom - offset/2, with both control points at the horizontal middle.
				// CloseFigure runs up the left edge back to the top-left start.
				path.AddBezier(rect.Right, rect.Bottom - offset, rect.X + rect.Width / 2, rect.Bottom - offset, rect.X + rect.Width / 2, rect.Bottom, rect.X, rect.Bottom - offset / 2);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
			return rect.Bottom - offset;
		}

		private void DrawMultiDocumentFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：多文档
			float offset = rect.Height * 0.1f;
			float offsetX = rect.Width * 0.1f;
			// The front page is shifted down by 2·offset and narrowed by 2·offsetX. Two back pages
			// step up by offset and right by offsetX. On a 0, 0, 100, 100 box the front page's
			// wave starts at 82.4, and the middle and back right edges end at 72.4 and 62.4.
			var y = DrawDocumentFlow(g, pen, new RectangleF(rect.X, rect.Y + offset * 2, rect.Width - offsetX * 2, rect.Height - offset * 2));
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(rect.X + offsetX, rect.Y + offset * 2, rect.X + offsetX, rect.Y + offset);
				path.AddLine(rect.X + offsetX, rect.Y + offset, rect.Right - offsetX, rect.Y + offset);
				path.AddLine(rect.Right - offsetX, rect.Y + offset, rect.Right - offsetX, y - offset);
				path.AddLine(rect.Right - offsetX, y - offset, rect.Right - offsetX * 2, y - offset);
				path.AddLine(rect.Right - offsetX * 2, y - offset, rect.Right - offsetX * 2, rect.Y + offset * 2);
				path.AddLine(rect.Right - offsetX * 2, rect.Y + offset * 2, rect.X + offsetX, rect.Y + offset * 2);
				path.StartFigure();
				path.AddLine(rect.X + offsetX * 2, rect.Y + offset, rect.X + offsetX * 2, rect.Y);
				path.AddLine(rect.X + offsetX * 2, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right, y - offset * 2);
				path.AddLine(rect.Right, y - offset * 2, rect.Right - offsetX, y - offset * 2);
				path.AddLine(rect.Right - offsetX, y - offset * 2, rect.Right - offsetX, rect.Y + offset);
				path.AddLine(rect.Right - offsetX, rect.Y + offset, rect.X + offsetX * 2, rect.Y + offset);
				g.DrawPath(pen, path);
			}
		}

		private void DrawTerminatorFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：终止（胶囊形状）
			using (var path = new GraphicsPath())
			{
				// The ends are semicircles with diameter equal to the height, so the straight
				// edges run from X + r to Right - r. On a box narrower than its height, the ends
				// overlap.
				var r = rect.Height / 2;
				// 左半圆
				path.StartFigure();
				path.AddArc(rect.X, rect.Y, rect.Height, rect.Height, 90, 180);
				path.AddLine(rect.X + r, rect.Y, rect.Right - r, rect.Y);
				path.AddArc(rect.Right - rect.Height, rect.Y, rect.Height, rect.Height, 270, 180);
				path.AddLine(rect.Right - r, rect.Bottom, rect.X + r, rect.Bottom);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPreparationFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：准备（六边形）
			using (var path = new GraphicsPath())
			{
				// The side points are inset by 30% of the height, not the width.
				var r = rect.Height * 0.3f;
				path.StartFigure();
				path.AddLine(rect.X + r, rect.Y, rect.Right - r, rect.Y);
				path.AddLine(rect.Right - r, rect.Y, rect.Right, rect.CenterY());
				path.AddLine(rect.Right, rect.CenterY(), rect.Right - r, rect.Bottom);
				path.AddLine(rect.Right - r, rect.Bottom, rect.X + r, rect.Bottom);
				path.AddLine(rect.X + r, rect.Bottom, rect.X, rect.CenterY());
				path.AddLine(rect.X, rect.CenterY(), rect.X + r, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawManualInputFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// The top edge slants from 20% of the height below the top at the left up to the
				// top-right corner.
				var r = rect.Height * 0.2f;
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + r, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + r);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawManualOperationFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Inverted trapezoid: the bottom edge is inset by 20% of the width on each side.
				var r = rect.Width * 0.2f;
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right - r, rect.Bottom);
				path.AddLine(rect.Right - r, rect.Bottom, rect.X + r, rect.Bottom);
				path.AddLine(rect.X + r, rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawConnectorFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Ellipse filling the box.
				path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
				g.DrawPath(pen, path);
			}
		}

		private void DrawCardFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// The top-left corner is cut by 20% of the height on both axes.
				var r = rect.Height * 0.2f;
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + r, rect.X + r, rect.Y);
				path.AddLine(rect.X + r, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + r);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawPunchedTapeFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// r is the wave height, 20% of the box height. The top and bottom edges each use two
			// half-width arcs of height r with opposite sweeps, making an S-shaped wave, and
			// straight sides join them.
			float r = rect.Height * 0.2f;
			using (var path = new GraphicsPath())
			{
				path.AddArc(rect.X, rect.Y, rect.Width / 2, r, 180, -180);
				path.AddArc(rect.X + rect.Width / 2, rect.Y, rect.Width / 2, r, 180, 180);
				path.AddLine(rect.Right, rect.Y + r / 2, rect.Right, rect.Bottom - r / 2);
				path.AddArc(rect.X + rect.Width / 2, rect.Bottom - r, rect.Width / 2, r, 0, -180);
				path.AddArc(rect.X + 0 * rect.Width / 4, rect.Bottom - r, rect.Width / 2, r, 0, 180);
				path.AddLine(rect.X, rect.Bottom - r / 2, rect.X, rect.Y + r / 2);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawSwimmingJunctionFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// line1 runs from (0, 0) to the bottom-right corner. Draw hands over a box centered on
			// the origin, so this is the same line as the top-left to bottom-right diagonal. line2
			// is the other diagonal.
			float[] line1 = GetLineEquation(new PointF(0, 0), new PointF(rect.Right, rect.Bottom));
			float[] line2 = GetLineEquation(new PointF(rect.Right, rect.Y), new PointF(rect.X, rect.Bottom));
			var points = GetLineEllipseIntersect(line1, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, rect.Height / 2);
			var points2 = GetLineEllipseIntersect(line2, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, rect.Height / 2);
			using (var path = new GraphicsPath())
			{
				path.AddEllipse(rect);
				// GetLineEllipseIntersect returns null on a miss, so each chord needs both the
				// null check and exactly two hits before it is added.
				if (points != null && points.Length == 2)
				{
					path.StartFigure();
					path.AddLine(points[0].X, points[0].Y, points[1].X, points[1].Y);
				}
				if (points2 != null && points2.Length == 2)
				{
					path.StartFigure();
					path.AddLine(points2[0].X, points2[0].Y, points2[1].X, points2[1].Y);
				}

				g.DrawPath(pen, path);
			}
		}

		private void DrawOrFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// A circle with a vertical and a horizontal line through the middle, each line its
				// own figure.
				path.AddEllipse(rect);
				path.StartFigure();
				path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.X + rect.Width / 2, rect.Bottom);
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.Right, rect.Y + rect.Height / 2);
				g.DrawPath(pen, path);
			}
		}

		private void DrawCollateFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Two triangles meeting at the center point, traced as one closed outline: top
				// edge, down to the center, to the bottom-right, along the bottom edge, back to
				// the center and up to the start.
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
				path.AddLine(rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
				path.AddLine(rect.X, rect.Bottom, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
				path.AddLine(rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawSortFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// A diamond through the edge midpoints, with a horizontal line across the middle
				// traced twice; the path is not closed.
				path.StartFigure();
				path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + rect.Width / 2, rect.Y);
				path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Y + rect.Height / 2);
				path.AddLine(rect.Right, rect.Y + rect.Height / 2, rect.X, rect.Y + rect.Height / 2);
				path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + rect.Width / 2, rect.Bottom);
				path.AddLine(rect.X + rect.Width / 2, rect.Bottom, rect.Right, rect.Y + rect.Height / 2);
				path.AddLine(rect.Right, rect.Y + rect.Height / 2, rect.X, rect.Y + rect.Height / 2);
				g.DrawPath(pen, path);
			}
		}

		private void DrawMergeFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Downward triangle: the top edge spans the full width and the point sits at
				// rect.CenterX() on the bottom.
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawStoredDataFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// SideR is a fixed 0.1699 of the width. The left end is a Bezier bulging out to
			// rect.X, and the right end is one curving in toward Right - SideR; both span the full
			// height.
			float SideR = rect.Width * 0.1699f;
			using (var path = new GraphicsPath())
			{
				path.AddLine(rect.X + SideR, rect.Y, rect.Right - SideR, rect.Y);
				path.AddBezier(rect.Right, rect.Y, rect.Right - SideR, rect.Y, rect.Right - SideR, rect.Bottom, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X + SideR, rect.Bottom);
				path.AddBezier(rect.X + SideR, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Y, rect.X + SideR, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawSequentialAccessStorageFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// hr is the tail height, a fixed fraction of the height, and beat is the angle whose
			// sine is 1 - 2·hr/height. side is the x where the box's ellipse reaches the tail's
			// top line. The arc starts at the bottom and sweeps 270 plus beat in degrees, ending
			// on that line; CloseFigure joins it to the tail.
			float hr = rect.Height * 0.1699f;
			float beat = (float)Math.Asin(1 - 2 * hr / rect.Height);
			float side = rect.X + rect.Width / 2 + rect.Width * (float)Math.Cos(beat) / 2;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				path.AddLine(side, rect.Bottom - hr, rect.Right, rect.Bottom - hr);
				path.AddLine(rect.Right, rect.Bottom - hr, rect.Right, rect.Bottom);
				path.AddLine(rect.Right, rect.Bottom, rect.X + rect.Width / 2, rect.Bottom);
				var rect1 = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
				path.AddArc(rect1, 90, (float)(270 + beat * 180 / Math.PI));
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		private void DrawMagneticDiskFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// bt is the half-height of the end ellipses. The path covers both sides, the near half
			// of the bottom ellipse and the far half of the top one; the full top ellipse is then
			// drawn again with g.DrawEllipse, so the top shows as a closed disc.
			float bt = rect.Height * 0.1679f;
			using (var path = new GraphicsPath())
			{
				path.StartFigure();
				//右侧
				path.AddLine(rect.Right, rect.Y + bt, rect.Right, rect.Bottom - bt);
				var rect1 = new RectangleF(rect.X, rect.Bottom - 2 * bt, rect.Width, 2 * bt);
				path.AddArc(rect1, 0, 180);
				//左侧
				path.AddLine(rect.X, rect.Bottom - bt, rect.X, rect.Y + bt);
				var rect2 = new RectangleF(rect.X, rect.Y, rect.Width, 2 * bt);
				path.AddArc(rect2, 180, 180);
				path.CloseFigure();
				g.DrawPath(pen, path);
				g.DrawEllipse(pen, rect2);
			}
		}

		private void DrawDirectAccessStorageFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Horizontal cylinder: bt is the end ellipse's half-width, 0.1679 of the width.
				// The outline goes around the right end's outer half, along the bottom, around a
				// left end and back along the top. path2 adds the right ellipse's inner half, so
				// that end shows as a full ellipse.
				float bt = rect.Width * 0.1679f;
				var rect1 = new RectangleF(rect.Right - 2 * bt, rect.Y, 2 * bt, rect.Height);
				path.AddArc(rect1, 270, 180);
				path.AddLine(rect.Right - bt, rect.Bottom, rect.X, rect.Bottom);
				var rect2 = new RectangleF(rect.X - 2 * bt, rect.Y, 2 * bt, rect.Height);
				path.AddArc(rect2, 90, 180);
				path.AddLine(rect.X - bt, rect.Y, rect.Right - bt, rect.Y);
				g.DrawPath(pen, path);
				using (var path2 = new GraphicsPath())
				{
					path2.StartFigure();
					path2.AddArc(rect1, 90, 180);
					g.DrawPath(pen, path2);
				}
			}
		}

		private void DrawDisplayFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// The right end is rounded with half an ellipse 2·bt wide. The left end comes to a
				// point at rect.X on the middle row, with slants bt wide.
				float bt = rect.Width * 0.1679f;
				var rect1 = new RectangleF(rect.Right - 2 * bt, rect.Y, 2 * bt, rect.Height);
				path.AddArc(rect1, 270, 180);
				path.AddLine(rect.Right - bt, rect.Bottom, rect.X + bt, rect.Bottom);
				path.AddLine(rect.X + bt, rect.Bottom, rect.X, rect.Y + rect.Height / 2);
				path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + bt, rect.Y);
				path.AddLine(rect.X + bt, rect.Y, rect.Right - bt, rect.Y);

				g.DrawPath(pen, path);
			}
		}

		private void DrawDelayFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// D shape: a straight left half, and a right half that sweeps 180 along the box's
				// ellipse from the top.
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.X + rect.Width / 2, rect.Y);
				var rect1 = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
				path.AddArc(rect1, 270, 180);
				path.AddLine(rect.X + rect.Width / 2, rect.Bottom, rect.X, rect.Bottom);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}

		/// <summary>
		/// Rounded rectangle with a fixed raw value of 20000, so the corner radius is always 20% of
		/// the shorter side, whatever this shape's own adjust values are.
		/// </summary>
		private void DrawAlternateProcessFlow(Graphics g, Pen pen, RectangleF rect)
		{
			// 绘制流程图：过程(可选过程) 
			DrawRoundRect(g, pen, new List<AdjustValue>{
						new AdjustValue { RawValue = 20000 },
					},
			rect
			);
		}

		private void DrawOffpageConnectorFlow(Graphics g, Pen pen, RectangleF rect)
		{
			using (var path = new GraphicsPath())
			{
				// Pentagon pointing down: straight sides run to 30% of the height above the
				// bottom, then slant to a point at rect.CenterX() on the bottom edge.
				path.StartFigure();
				path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
				path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - rect.Height * 0.3f);
				path.AddLine(rect.Right, rect.Bottom - rect.Height * 0.3f, rect.CenterX(), rect.Bottom);
				path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - rect.Height * 0.3f);
				path.AddLine(rect.X, rect.Bottom - rect.Height * 0.3f, rect.X, rect.Y);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}
		#endregion 

		#region "公式形状绘制方法"

		// 公式形：加号
		private void DrawPlusSign(Graphics g, Pen pen, RectangleF rect)
		{
			// thickness comes from the shorter side. Two full-length bars cross at the middle and
			// are stroked as two outlines, as in DrawCross.
			float thickness = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				// 绘制横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() - thickness / 2,
					rect.Width,
					thickness
				));

				// 绘制竖线
				path.AddRectangle(new RectangleF(
					rect.CenterX() - thickness / 2,
					rect.Y,
					thickness,
					rect.Height
				));
				g.DrawPath(pen, path);
			}
		}
		// 公式形：减号
		private void DrawMinusSign(Graphics g, Pen pen, RectangleF rect)
		{
			// One full-width bar of the plus sign's thickness, centered on rect.CenterY().
			float thickness = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			using (var path = new GraphicsPath())
			{
				// 绘制横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() - thickness / 2,
					rect.Width,
					thickness
				));
				g.DrawPath(pen, path);
			}
		}
		// 公式形：乘号
		private void DrawMultiplicationSign(Graphics g, Pen pen, RectangleF rect)
		{
			// Two bands along the box diagonals. Each band's ends are the box corners shifted by
			// ±dx1 horizontally and ∓dy1 vertically; thickness 20 gives dx1 = dy1 ≈ 7.07.
			float thickness = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			double angle = Math.PI / 4; // 45度角
			using (var path = new GraphicsPath())
			{
				// 绘制\形状
				float dx1 = (float)(thickness * Math.Cos(angle) / 2);
				float dy1 = (float)(thickness * Math.Sin(angle) / 2);

				path.AddPolygon(new[]
				{
					new PointF(rect.X - dx1, rect.Y + dy1),
					new PointF(rect.X + dx1, rect.Y - dy1),
					new PointF(rect.Right + dx1, rect.Bottom - dy1),
					new PointF(rect.Right - dx1, rect.Bottom + dy1)
				});

				// 绘制/形状
				path.AddPolygon(new[]
				{
					new PointF(rect.Right - dx1, rect.Y + dy1),
					new PointF(rect.Right + dx1, rect.Y - dy1),
					new PointF(rect.X + dx1, rect.Bottom - dy1),
					new PointF(rect.X - dx1, rect.Bottom + dy1)
				});
				g.DrawPath(pen, path);
			}
		}
		// 公式形：除号
		private void DrawDivisionSign(Graphics g, Pen pen, RectangleF rect)
		{
			// dotRadius equals the bar thickness, so each dot is twice the bar's thickness across.
			// The dots are centered a quarter of the height above and below rect.CenterY().
			float thickness = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float dotRadius = thickness;
			float verticalGap = rect.Height / 4;
			using (var path = new GraphicsPath())
			{
				// 中间横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() - thickness / 2,
					rect.Width,
					thickness
				));

				// 上方圆点
				path.AddEllipse(
					rect.CenterX() - dotRadius,
					rect.CenterY() - verticalGap - dotRadius,
					dotRadius * 2,
					dotRadius * 2
				);

				// 下方圆点
				path.AddEllipse(
					rect.CenterX() - dotRadius,
					rect.CenterY() + verticalGap - dotRadius,
					dotRadius * 2,
					dotRadius * 2
				);
				g.DrawPath(pen, path);
			}
		}
		// 公式形：等于号
		private void DrawEqualsSign(Graphics g, Pen pen, RectangleF rect)
		{
			// Two bars of barHeight separated by gap = 1.5·barHeight. Shorter side 100 with raw
			// 10000 gives bars 10 tall; the upper covers CenterY - 17.5 to CenterY - 7.5 and the
			// lower CenterY + 7.5 to CenterY + 17.5.
			float barHeight = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float gap = barHeight * 1.5f;
			using (var path = new GraphicsPath())
			{
				// 上方横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() - gap / 2 - barHeight,
					rect.Width,
					barHeight
				));

				// 下方横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() + gap / 2,
					rect.Width,
					barHeight
				));
				g.DrawPath(pen, path);
			}
		}
		// 公式形：不等于号
		private void DrawNotEqualsSign(Graphics g, Pen pen, RectangleF rect)
		{
			// Same two bars as DrawEqualsSign, plus a slanted band from a quarter of the width in
			// at the top edge to a quarter in from the right at the bottom edge. Its ends are
			// offset by barHeight·cos 30°/2 horizontally and barHeight·sin 30°/2 vertically.
			float barHeight = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
			float gap = barHeight * 1.5f;
			double slashAngle = Math.PI / 6; // 30度角
			using (var path = new GraphicsPath())
			{
				// 上方横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() - gap / 2 - barHeight,
					rect.Width,
					barHeight
				));

				// 下方横线
				path.AddRectangle(new RectangleF(
					rect.X,
					rect.CenterY() + gap / 2,
					rect.Width,
					barHeight
				));

				// 斜线穿过横线
				float slashHalfWidth = (float)(barHeight * Math.Cos(slashAngle) / 2);
				float slashHeight = (float)(barHeight * Math.Sin(slashAngle) / 2);

				path.AddPolygon(new[]
				{
					new PointF(
						rect.X + rect.Width/4 - slashHalfWidth,
						rect.Y + slashHeight
					),
					new PointF(
						rect.X + rect.Width/4 + slashHalfWidth,
						rect.Y - slashHeight
					),
					new PointF(
						rect.Right - rect.Width/4 + slashHalfWidth,
						rect.Bottom - slashHeight
					),
					new PointF(
						rect.Right - rect.Width/4 - slashHalfWidth,
						rect.Bottom + slashHeight
					)
				});
				g.DrawPath(pen, path);
			}
		}
		#endregion

		/// <summary>
		/// Keeps a and b, and so the direction, and recomputes c so the line passes through (x, y).
		/// The input array is cloned, not changed. Example: [50, -50, -7500] through (0, 25)
		/// becomes [50, -50, 1250].
		/// </summary>
		float[] GetParallelLine(float[] line, float x, float y)
		{
			float[] result = (float[])line.Clone();
			result[2] = -x * result[0] - y * result[1];
			return result;
		}

		/// <summary>
		/// Solves a·x + b·y + c = 0 for x at the given y. Example: [50, -50, 0] at y = 50 gives 50.
		/// For a horizontal line (a = 0), float division gives an infinity or NaN rather than an
		/// exception.
		/// </summary>
		float GetLineX(float[] line, float y)
		{
			return -line[2] / line[0] - line[1] * y / line[0];
		}

		/// <summary>
		/// Solves the line for y at the given x. Example: [100, 100, -10000] at x = 20 gives 80.
		/// For a vertical line (b = 0), the result is an infinity or NaN.
		/// </summary>
		float GetLineY(float[] line, float x)
		{
			return -line[2] / line[1] - line[0] * x / line[1];
		}

		/// <summary>
		/// Returns [a, b, c] for the line through p0 and p1 in the form a·x + b·y + c = 0, with a =
		/// dy, b = -dx and c = dx·y0 - dy·x0. Example: (0, 0) and (4, 2) give [2, -4, 0], and (2,
		/// 1) satisfies 4 - 4 = 0. Equal points give [0, 0, 0].
		/// </summary>
		float[] GetLineEquation(PointF p0, PointF p1)
		{
			float dx = p1.X - p0.X;
			float dy = p1.Y - p0.Y;
			float C = dx * p0.Y - dy * p0.X;
			return new[] { dy, -dx, C };
		}

		/// <summary>
		/// Same quadratic as GetLineEllipseIntersection: p is the line's height above cy at cx, q,
		/// r and n are the quadratic terms, and o is the quarter-discriminant. A miss returns null
		/// instead of an empty array, so callers must test for null.
		/// </summary>
		private PointF[] GetLineEllipseIntersect(float[] line, float cx, float cy, float a, float b)
		{
			float x1, y1, x2, y2, k, m, p, q, r, n, o;
			if (line[1] == 0)
			{
				// Vertical-line case: a zero y-coefficient gives x = -c/a. Both coefficients zero,
				// or a line outside the ellipse, return null.
				if (line[0] == 0) return null;
				float x = -line[2] / line[0];
				float value = 1f - (x - cx) * (x - cx) / (a * a);
				if (value < 0) return null;
				y1 = (float)(Math.Sqrt(value) * b) + cy;
				y2 = -(float)(Math.Sqrt(value) * b) + cy;
                if (value == 0)
                {
					return new PointF[] { new PointF(x, y1) };
				}
				return new PointF[] { new PointF(x, y1), new PointF(x, y2) };	
			}
			else
			{
				k = -line[0] / line[1];
				m = -line[2] / line[1];
				p = k * cx + m - cy;
				q = b * b + a * a * k * k;
				r = k * p * a * a;
				n = (p * p - b * b) * a * a;
				o = r * r - q * n;
				if (o < 0) return null;
				if (o == 0)
				{
					x1 = -r / q + cx;
					y1 = k * x1 + m;
					return new PointF[] { new PointF(x1, y1) };
				}
				else
				{
					o = (float)Math.Sqrt(o);
					x1 = (-r + o) / q + cx;
					y1 = k * x1 + m;
					x2 = (-r - o) / q + cx;
					y2 = k * x2 + m;
					return new PointF[] { new PointF(x1, y1), new PointF(x2, y2) };
				}
			}

		}
		/// <summary>
		/// One adjust slot. The constructor stores the same number in both properties; builders
		/// read RawValue as a size scaled by 1/100000 and AngleValue as degrees.
		/// </summary>
		public class AdjustValue
		{
			public float RawValue { get; set; }
			public float AngleValue { get; set; }
		}
		/// <summary>
		/// Result of FitCircleToPoints. Radius 0 marks the collinear case, which DrawFace checks
		/// before drawing the mouth.
		/// </summary>
		struct CircleFit
		{
			public float CenterX;
			public float CenterY;
			public float Radius;
		}
	}
}
