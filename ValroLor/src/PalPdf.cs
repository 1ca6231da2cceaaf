/*
 * Builds a multi-page PDF of loading plans on one PdfCanvas and saves it. For each plan it draws a
 * plan page with the box and result text, a top view, a side view with the centre-of-gravity line
 * and weight bars per 500 mm slice. It then draws order pages with a front view and a step table,
 * and a securing page with leftovers, decisions, settings and signature lines. A shared Ctx
 * carries the job, the current plan, the running Y cursor, the section title, the language and the
 * output info. Drawing steps move Y down and call Head for a new page before crossing Bottom. Once
 * every page exists, Make returns to each page to stamp the footer, and Write names, journals and
 * saves the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
	/// <summary>
	/// The loading plan as a PDF: per plan a plan page, the loading order and the securing page,
	/// written into the list's palettes folder and recorded in its journal.
	/// </summary>
	public static class PalPdf
	{
		/// <summary>
		/// Joined to the list's file name to name the output, so a list "orders.xlsx" gives "orders
		/// - chargement.pdf". Write also passes it to PalFiles.OutPath, which picks the final name.
		/// </summary>
		public const string Suffix = " - chargement";

		public const string Ext = ".pdf";

		/// <summary>
		/// M is the left margin in points, and content spans 786 points from it. Bottom is the
		/// lowest Y that content may reach, and every page-break test compares against it.
		/// </summary>
		const double M = 28d, Bottom = 34d;

		// -------------------------------------------------------------------------------- language
		/// <summary>
		/// The chosen language, then the setting, then French under moment B and English otherwise.
		/// </summary>
		public static string LangFor(string setting, string chosen, string moment)
		{
			// Only a code listed in Langs is accepted. A null choice is matched as an empty
			// string, which is not in Langs, so it falls through to the setting.
			if (Array.IndexOf(PalPdf.Langs, chosen ?? "") >= 0)
				return chosen;
			if (Array.IndexOf(PalPdf.Langs, setting ?? "") >= 0)
				return setting;
			// Any moment other than "b", null included, falls back to English.
			if (!(moment == "b"))
				return "en";
			else
				return "fr";
		}

		/// <summary>
		/// Why the plan cannot be printed, in <paramref name="ui"/>: items under review, no valid
		/// calculation, or a plan that is refused or not accepted.<para/>
		/// <c>null</c> for moment B and for a plan that may be printed.</summary>
		public static string Refusal(string ui, PalOutcome o, PalSettings st, string moment, PalAccUsed acc, IEnumerable<PalItem> items)
		{
			// A null item list counts as no items. This test comes before the moment check, so
			// items under review block printing even under moment B.
			int a = items == null ? 0 : items.Count(delegate (PalItem i) { return i.Review; });
			if (a > 0)
				return PalText.F(ui, "palWhyReview", a);
			// A missing, invalid or empty outcome is refused before the moment check as well, so
			// moment B does not skip it.
			if (o == null || !o.Valid || o.Plans.Count == 0)
				return PalText.In(ui, "palWhyCalc");
			if (moment == "b")
				return null;
			// Verdicts come back as localized text, so they are compared against the
			// non-conforming text in the same ui language.
			string b = PalText.In(ui, "palNonConf");
			// Plans are checked in order, and the first failing plan gives the reason. Within a
			// plan, a centre of gravity beyond the hard maximum is tested before the acceptance of
			// the centre of gravity, and that before the floor load.
			foreach (PalPlan p in o.Plans)
			{
				if (PalReport.CogBeyondMax(p, st))
				{
					return PalText.F(ui, "palRefused", PalText.N(ui, st.CogLenMax, "0.#"));
				}
				if (PalReport.CogVerdict(ui, p, st, moment, acc) == b)
				{
					return PalText.F(
						ui, "palWhyAccept", PalText.F(ui, "palAccCog", st.CogLen, st.CogLenMax));
				}
				if (PalReport.FloorVerdict(ui, p, moment, acc) == b)
				{
					return PalText.F(
						ui, "palWhyAccept", PalText.F(ui, "palAccFloor", PalText.N(ui, p.MaxPerM, "#,##0")));
				}
			}
			return null;
		}

		// ----------------------------------------------------------------------------------- build
		/// <summary>
		/// Draws the pages of every plan, then the footer of each page with the supplier, the list,
		/// the print time and the page number.</summary>
		public static byte[] Make(PalPdfJob j, out PalPdfInfo info)
		{
			string q;
			Ctx ctx = new Ctx
			{
				J = j,
				Lang = Array.IndexOf(PalPdf.Langs, j.Lang) >= 0 ? j.Lang : "en"
			};
			// Head shows this total next to each plan's BoxNo.
			ctx.Boxes = j.Outcome.Plans.Count;
			// Each plan adds its pages in a fixed order: plan page, order pages, then securing
			// pages. All share one canvas, so page numbers run through the whole document.
			foreach (PalPlan pl in j.Outcome.Plans)
			{
				ctx.Plan = pl;
				PalPdf.PlanPage(ctx);
				PalPdf.OrderPages(ctx);
				PalPdf.SecurePages(ctx);
			}
			// The footer is drawn only now because it needs the total page count. Go(p) returns to
			// a page that is already drawn.
			int pages = ctx.C.Count;
			// The print time uses an invariant yyyy-MM-dd HH:mm format whatever the language.
			string when = ctx.F("palPrinted", j.Printed.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
			for (int p = 1; p <= pages; p++)
			{
				ctx.C.Go(p);
				q = ctx.F("palP_Page", p, pages);
				double qw = PdfCanvas.TextW(q, 7);
				ctx.C.Fill(.3, .3, .3);
				// Width left of the page number, with a 24-point gap. With a 30-point number, room
				// is 786 - 30 - 24 = 732.
				double room = 786 - qw - 24;
				// Supplier and list share what is left after the separators and the time. The
				// joined line is then cut to room again, since Cut may still be needed if the time
				// alone is long.
				string[] head = PalPdf.Share(j.Supplier, j.List, room - PdfCanvas.TextW(" ·  · " + when, 7), 7);
				ctx.C.Text(M, 16, 7, false, PdfCanvas.Cut(head[0] + " · " + head[1] + " · " + when, room, 7));
				// 814 is M + 786, so the page number ends at the right edge of the content.
				ctx.C.Text(814 - qw, 16, 7, false, q);
			}
			info = ctx.Info;
			info.Pages = pages;
			return ctx.C.Save();
		}
		// -------------------------------------------------------------------------------- a page
		static void Head(Ctx x, bool first)
		{
			// Every call opens a new page. Only the plan page uses the larger 14-point title;
			// other pages use 11 points.
			x.C.NewPage();
			double t = first ? 14 : 11;
			double top = 567;
			string title = x.T(x.J.Moment == "b" ? "palP_TitleB" : "palP_TitleA");
			x.C.Fill(0, 0, 0);
			x.C.Text(M, top - t + 2, t, true, PdfCanvas.Cut(title, 786, t, true));
			double y1 = top - t - 4;
			double width = 786;
			// The BL number part is included only when BlNo is not empty.
			string left = x.J.BlNo != "" ? x.F("palP_BlNo", x.J.BlNo) : "";
			// Formatted first with empty supplier and list, only to measure what the rest of the
			// header takes. Share then divides the remaining width between supplier and list, and
			// the header is formatted again with them.
			string reference = x.F("palP_Head", "", "", x.Plan.BoxNo, x.Boxes, x.Plan.Box.Code, left);
			string[] head = PalPdf.Share(x.J.Supplier, x.J.List, width - PdfCanvas.TextW(reference, 8), 8);
			string suffix = x.F(
				"palP_Head", head[0], head[1], x.Plan.BoxNo, x.Boxes, x.Plan.Box.Code, left);
			x.C.Text(M, y1 - 8, 8, false, PdfCanvas.Cut(suffix, width, 8));
			// Content on this page starts 13 points below the header line.
			x.Y = y1 - 13;
		}

		/// <summary>
		/// What of the two keys shown in a running header fits in `room`: both whole when they fit
		/// together; else a key that fits in half the room stays whole and the other is cut to what
		/// is left; else each is cut to half the room.</summary>
		internal static string[] Share(string a, string b, double room, double size)
		{
			// Line breaks become spaces so each key stays on one line. Null is treated as empty.
			a = (a ?? "").Replace('\r', ' ').Replace('\n', ' ');
			b = (b ?? "").Replace('\r', ' ').Replace('\n', ' ');
			// One point is kept free, and a negative room is clamped to zero.
			room = Math.Max(0, room - 1);
			double wa = PdfCanvas.TextW(a, size);
			double wb = PdfCanvas.TextW(b, size);
			double half = room / 2;
			// With room 200 (199 after the spare point), wa 60 and wb 180, the sum 240 does not
			// fit. Half is 99.5, and wa fits in it, so a stays whole and b is cut to 139.
			if (wa + wb <= room)
				return new string[2] { a, b };
			if (wa <= half)
				return new string[2] { a, PdfCanvas.Cut(b, room - wa, size) };
			if (wb <= half)
				return new string[2] { PdfCanvas.Cut(a, room - wb, size), b };
			return new string[2] { PdfCanvas.Cut(a, half, size), PdfCanvas.Cut(b, half, size) };
		}

		/// <summary>A paragraph, wrapped; turns the page over when it will not fit.</summary>
		static void Para(Ctx x, string text, double size, bool bold, double indent)
		{
			// Line height is the font size plus 2.5 points.
			double lh = size + 2.5;
			foreach (string line in PdfCanvas.Wrap(text, 786 - indent, size, bold))
			{
				// The test runs before each line, so a long paragraph continues on the next page
				// under a "continued" title. That title uses x.Section, so callers set Section
				// before paragraphs that may break.
				if (x.Y - lh < Bottom)
				{
					PalPdf.Head(x, false);
					PalPdf.Title(x, x.F("palP_Cont", x.Section));
				}
				x.C.Fill(0, 0, 0);
				x.C.Text(M + indent, x.Y - size, size, bold, line);
				x.Y -= lh;
			}
		}

		static void Title(Ctx x, string t)
		{
			x.C.Fill(0, 0, 0);
			x.C.Text(M, x.Y - 10, 10, true, PdfCanvas.Cut(t, 786, 10, true));
			// A title takes 15 points: 10-point text plus 5 points below it.
			x.Y -= 15;
		}

		/// <summary>
		/// A heading, on a new page when it and `room` points below it would not fit.</summary>
		static void Section(Ctx x, string key, double room)
		{
			x.Section = x.T(key);
			// The heading moves to a new page unless it and at least room points of content fit
			// above Bottom. Otherwise a 4-point gap goes above it.
			if (x.Y - 15 - room < Bottom)
				PalPdf.Head(x, false);
			else
				x.Y -= 4;
			PalPdf.Title(x, x.Section);
		}
		// ---------------------------------------------------------------------------- one unit
		static void Unit(Ctx x, List<PalPdf.Lab> labs, double ux, double uy, double w, double h, PalUnit u, string label)
		{
			// Any stacking value other than pallet or fragile is drawn orange, which matches the
			// "case" entry in Legend.
			double[] rv = u.Stack == "pallet" ? Blue : u.Stack == "fragile" ? Yellow : Orange;
			x.C.Fill(rv[0], rv[1], rv[2]);
			// Units with estimated dimensions get a thick red outline; others get a thin grey one.
			if (u.Est)
			{
				x.C.Stroke(Red[0], Red[1], Red[2]);
				x.C.Width(1.4);
			}
			else
			{
				x.C.Stroke(.25, .25, .25);
				x.C.Width(.5);
			}
			x.C.Rect(ux, uy, w, h, true, true);
			// Text is not drawn here. It is collected so Labels can place it after all rectangles
			// and test it against units painted later.
			labs.Add(new PalPdf.Lab { X = ux, Y = uy, W = w, H = h, U = u, Label = label });
		}

		/// <summary>
		/// The label, then the bare key, whichever first reads and is not covered by a label drawn
		/// after it.</summary>
		static void Labels(Ctx x, List<PalPdf.Lab> labs)
		{
			string[] a;
			for (int i = 0; i < labs.Count; i++)
			{
				PalPdf.Lab lb = labs[i];
				a = new string[2] { lb.Label, lb.U.Key };
				foreach (string text in a)
				{
					// Size is at most 7 points, or 45% of the box height. If the text is wider
					// than the box minus 3 points, the size is scaled down. Example: H 10 gives
					// 4.5; text 60 wide in a box of W 33 gives 4.5 × 30 / 60 = 2.25.
					double size = Math.Min(7, lb.H * .45);
					double tw = PdfCanvas.TextW(text, size);
					if (tw > lb.W - 3)
					{
						size = size * (lb.W - 3) / Math.Max(1, tw);
						tw = lb.W - 3;
					}
					// Under 3.5 points the text is skipped and the bare key is tried next. If
					// neither fits, the unit stays unlabelled.
					if (size < 3.5)
						continue;
					double lx = lb.X + 1.5;
					double baseline = lb.Y + lb.H / 2 - size * .35;
					double y1 = baseline - size * .25;
					double y2 = baseline + size * .8;
					bool hid = false;
					// Only units later in the list are painted over this one. The text's span from
					// y1 to y2 around the baseline is tested against their rectangles.
					for (int k = i + 1; k < labs.Count && !hid; k++)
					{
						PalPdf.Lab o = labs[k];
						hid = lx < o.X + o.W && o.X < lx + tw && y1 < o.Y + o.H && o.Y < y2;
					}
					if (hid)
						continue;
					x.C.Fill(0, 0, 0);
					x.C.Text(lx, baseline, size, false, text);
					// The first text that is drawn ends the loop, so the key is never added over
					// the label.
					break;
				}
			}
		}

		// ---------------------------------------------------------------------------- key strips
		static void Legend(Ctx x, double y)
		{
			List<PalPlaced> placed = x.Plan.P;
			List<KeyValuePair<double[], string>> sw = new List<KeyValuePair<double[], string>>();
			// Only the classes present in this plan are listed, in the order pallet, case,
			// fragile, estimated.
			if (placed.Any(delegate (PalPlaced q) { return q.U.Stack == "pallet"; }))
				sw.Add(new KeyValuePair<double[], string>(PalPdf.Blue, x.T("palStack_pallet")));
			if (placed.Any(delegate (PalPlaced q) { return q.U.Stack != "pallet" && q.U.Stack != "fragile"; }))
				sw.Add(new KeyValuePair<double[], string>(PalPdf.Orange, x.T("palStack_case")));
			if (placed.Any(delegate (PalPlaced q) { return q.U.Stack == "fragile"; }))
				sw.Add(new KeyValuePair<double[], string>(PalPdf.Yellow, x.T("palStack_fragile")));
			if (placed.Any(delegate (PalPlaced q) { return q.U.Est; }))
				sw.Add(new KeyValuePair<double[], string>(null, x.T("palP_Est")));
			// Entries are laid out leftwards from the right edge, starting with the last, so they
			// read left to right in list order. Each entry takes its text, 11 points, an 8-point
			// swatch, then 10 points of gap.
			double ex = 814;
			for (int n = sw.Count - 1; n >= 0; n--)
			{
				ex -= PdfCanvas.TextW(sw[n].Value, 7);
				x.C.Fill(0, 0, 0);
				x.C.Text(ex, y, 7, false, sw[n].Value);
				ex -= 11;
				double[] rv = sw[n].Key;
				if (rv == null)
				{
					// White with a red band: the key of an estimated dimension.
					x.C.Fill(1, 1, 1);
					x.C.Stroke(PalPdf.Red[0], PalPdf.Red[1], PalPdf.Red[2]);
					x.C.Width(1.4);
				}
				else
				{
					x.C.Fill(rv[0], rv[1], rv[2]);
					x.C.Stroke(.25, .25, .25);
					x.C.Width(.5);
				}
				x.C.Rect(ex, y - 1, 8, 8, true, true);
				ex -= 10;
			}
		}

		// ----------------------------------------------------------------------------- page forms
		static void PlanPage(Ctx x)
		{
			PalPdf.Head(x, true);
			PalPlan plan = x.Plan;
			PalBox box = plan.Box;
			PalPdfJob job = x.J;
			PalOutcome o = job.Outcome;
			string lang = x.Lang;
			// Whole numbers with thousand separators in the page's language.
			Func<double, string> n = delegate (double v) { return x.N(v, "#,##0"); };
			Para(x, x.F("palP_Box", box.L, box.W, box.H, box.DoorW, box.DoorH, n(box.MaxGross), n(box.Tare), n(box.Payload)), 8, false, 0);
			Para(x, x.F("palP_Result", plan.P.Count, o.Input.Count, n(plan.Kg), x.N(PalReport.VolPct(plan), "0"), x.N(PalReport.FloorPct(plan), "0"), x.N(PalReport.WeightPct(plan), "0"), x.T("palLim_" + PalReport.Limit(plan))), 8, true, 0);
			StringBuilder res = new StringBuilder(PalReport.CogLine(lang, plan, job.St, job.Moment, job.Acc))
				.Append(' ').Append(PalReport.FloorLine(lang, plan, job.Moment, job.Acc));
			// Units over 3000 kg each get a forklift note, listed in loading step order.
			foreach (PalPlaced q in plan.P.Where(delegate (PalPlaced u) { return u.U.Kg > 3000; }).OrderBy(delegate (PalPlaced u) { return u.Step; }))
				res.Append(' ').Append(x.F("palResForklift", q.U.Key));
			Para(x, res.ToString(), 7.5, false, 0);
			// ---------------------------------------------------------------- picture legend + a plan
			double room = x.Y - PalPdf.Bottom - 10 - 39 - 14;
			// Scale in points per millimetre. Length is limited by the 786-point width, and height
			// by room - 55 shared between the top view (W) and the side view (H). L 12000, W 2400,
			// H 2600 and room 400 give min(0.0655, 0.069) = 0.0655.
			double pic = Math.Min(786d / box.L, (room - 55) / (box.W + box.H));
			double pw, py, zx;
			int zz;
			x.Y -= 4;
			x.C.Fill(0, 0, 0);
			x.C.Text(M, x.Y - 9, 9, true, x.T("palP_Top"));
			PalPdf.Legend(x, x.Y - 9);
			x.Y -= 13;
			pw = box.W * pic;
			// In the top view the box width is vertical, and a unit's Y is measured down from the
			// top edge. That is why each unit is placed at box.W - u.Y - u.Dy.
			py = x.Y - pw;
			x.C.Stroke(0, 0, 0);
			x.C.Width(.8);
			x.C.Rect(M, py, box.L * pic, pw, false, true);
			List<Lab> labs = new List<Lab>();
			// Sorting by Z, then Step, paints upper units after lower ones so they lie on top.
			// Upper units are labelled with the "upper" word.
			foreach (PalPlaced u in plan.P.OrderBy(delegate (PalPlaced q) { return q.Z; }).ThenBy(delegate (PalPlaced q) { return q.Step; }))
				PalPdf.Unit(x, labs, M + u.X * pic, py + (box.W - u.Y - u.Dy) * pic, u.Dx * pic, u.Dy * pic, u.U, u.Z > 0 ? u.U.Key + " " + x.T("palP_Upper") : u.U.Key);
			PalPdf.Labels(x, labs);
			x.Y = py - 7;
			// ------------------------------------------------------------------------ the side view
			double off = Math.Abs(plan.CogOff);
			double half = job.St.CogLen / 100d * box.L;
			bool side = off > half + 1e-6;
			string side1 = x.F("palP_Cog", x.N(off / 10, "0"), x.T(plan.CogOff < 0 ? "palCogFront" : "palCogDoor"), x.N(half / 10, "0"), PalReport.CogVerdict(lang, plan, job.St, job.Moment, job.Acc));
			x.C.Fill(0, 0, 0);
			x.C.Text(M, x.Y - 9, 9, true, x.T("palP_Side"));
			// The offset text starts 12 points after the "side" heading's bold width.
			double sw = PdfCanvas.TextW(x.T("palP_Side"), 9, true) + 12;
			if (side)
				x.C.Fill(PalPdf.Red[0], PalPdf.Red[1], PalPdf.Red[2]);
			x.C.Text(M + sw, x.Y - 9, 8, false, PdfCanvas.Cut(side1, 786 - sw, 8));
			x.Y -= 13;
			pw = box.H * pic;
			py = x.Y - pw;
			double z1 = M + box.L * pic;
			x.C.Stroke(0, 0, 0);
			x.C.Width(.8);
			x.C.Rect(M, py, box.L * pic, pw, false, true);
			List<PalPdf.Lab> labs1 = new List<PalPdf.Lab>();
			// Sorted by Y, then Z, so where units overlap in this projection the one with the
			// larger Y is painted last.
			foreach (PalPlaced u in plan.P.OrderBy(delegate (PalPlaced q) { return q.Y; }).ThenBy(delegate (PalPlaced q) { return q.Z; }))
				PalPdf.Unit(x, labs1, M + u.X * pic, py + u.Z * pic, u.Dx * pic, u.Dz * pic, u.U, u.U.Key);
			PalPdf.Labels(x, labs1);
			x.C.Stroke(.25, .25, .25);
			x.C.Width(1.2);
			// A short mark at the right end of the box shows the door height.
			x.C.Line(z1 - 10, py + box.DoorH * pic, z1 + 4, py + box.DoorH * pic, false);
			x.C.Stroke(.35, .35, .35);
			x.C.Width(.6);
			// Two lines at the box middle ± half show the allowed band for the centre of gravity.
			for (int m1 = 0; m1 < 2; m1++)
			{
				zx = M + (box.L / 2d + (m1 == 0 ? -half : half)) * pic;
				x.C.Line(zx, py - 3, zx, py + box.H * pic + 2, true);
			}
			if (side)
				x.C.Stroke(PalPdf.Red[0], PalPdf.Red[1], PalPdf.Red[2]);
			else
				x.C.Stroke(0, 0, 0);
			x.C.Width(1.4);
			// The plan's centre of gravity, drawn red when it lies outside the band.
			x.C.Line(M + plan.CogX * pic, py - 5, M + plan.CogX * pic, py + box.H * pic + 2, false);
			x.Y = py - 7;
			x.C.Fill(0, 0, 0);
			x.C.Text(M, x.Y - 9, 9, true, x.T("palP_Weight"));
			x.Y -= 13;
			// ------------------------------------------------------------------------ its own bars
			zz = (int)Math.Ceiling(box.L / 500.0);
			double[] zt = new double[zz];
			foreach (PalPlaced u in plan.P)
			{
				for (int k = 0; k < zz && u.Dx > 0; k++)
				{
					// A unit's weight is split by the share of its length inside each slice. A
					// 2000 kg unit from X 400 to X1 1400 gives 200, 1000 and 800 kg to slices 0, 1
					// and 2. The Dx > 0 test avoids a division by zero.
					double ov = Math.Min(u.X1, (k + 1) * 500) - Math.Max(u.X, k * 500);
					if (ov > 0)
						zt[k] += u.U.Kg * ov / u.Dx;
				}
			}
			double zh = 44;
			// The chart runs from 44 points up to the current Y, and is at least 20 points high.
			double fh = Math.Max(20, x.Y - zh);
			// The red line sits at half of FloorBase, or of FloorLimit when FloorBase is not
			// positive. With no positive value, no line is drawn.
			double mz = plan.FloorBase > 0 ? plan.FloorBase : plan.FloorLimit;
			double lim = mz / 2;
			// The scale top is 1.4 times the larger of the heaviest bar and the line, and at least
			// 1. This leaves headroom and keeps the divisions below from dividing by zero.
			double mx2 = Math.Max(1, Math.Max(zt.Length > 0 ? zt.Max() : 0, lim) * 1.4);
			x.C.Stroke(0, 0, 0);
			x.C.Width(.8);
			x.C.Rect(M, zh, box.L * pic, fh, false, true);
			x.C.Fill(PalPdf.Blue[0], PalPdf.Blue[1], PalPdf.Blue[2]);
			for (int k = 0; k < zz; k++)
				if (zt[k] > 0)
					x.C.Rect(M + k * 500 * pic + .6, zh, Math.Min(500, box.L - k * 500) * pic - 1.2, zt[k] / mx2 * fh, true, false);
			if (lim > 0)
			{
				x.C.Stroke(PalPdf.Red[0], PalPdf.Red[1], PalPdf.Red[2]);
				x.C.Width(.8);
				x.C.Line(M, zh + lim / mx2 * fh, M + box.L * pic, zh + lim / mx2 * fh, true);
			}
			x.C.Fill(0, 0, 0);
			x.C.Text(30, zh + fh - 8, 6.5, false, n(mx2) + " kg");
			if (lim > 0)
			{
				string lab = n(lim);
				x.C.Text(M + box.L * pic - 3 - PdfCanvas.TextW(lab, 6.5), zh + lim / mx2 * fh + 2, 6.5, false, lab);
			}
			// Ticks every metre, or every 2 m for boxes over 8 m. Labels are clamped so the last
			// one does not run past the box's right edge.
			int zstep = box.L > 8000 ? 2 : 1;
			string zs;
			double zw, zl;
			for (int z = 0; z * 1000 <= box.L; z += zstep)
			{
				zs = z.ToString(CultureInfo.InvariantCulture) + " m";
				zw = PdfCanvas.TextW(zs, 6);
				zl = z == 0 ? M : Math.Min(M + z * 1000 * pic - zw / 2, M + box.L * pic - zw);
				x.C.Line(M + z * 1000 * pic, zh, M + z * 1000 * pic, zh - 2, false);
				x.C.Text(zl, zh - 8, 6, false, zs);
			}
			// The plan page counts as full; the order section always begins with its own Head.
			x.Y = PalPdf.Bottom;
		}

		static void OrderPages(Ctx x)
		{
			PalPdf.Head(x, false);
			PalPlan plan = x.Plan;
			PalBox box = plan.Box;
			x.C.Fill(0, 0, 0);
			x.C.Text(M, x.Y - 9, 9, true, x.T("palP_Front"));
			PalPdf.Legend(x, x.Y - 9);
			x.Y -= 13;
			// The front view is a fixed 110 points high, and its width follows the box's
			// width-to-height ratio.
			double pic = 110.0 / box.H;
			double py = x.Y - box.H * pic;
			x.C.Stroke(0, 0, 0);
			x.C.Width(.8);
			x.C.Rect(M, py, box.W * pic, box.H * pic, false, true);
			List<PalPdf.Lab> labs = new List<PalPdf.Lab>();
			foreach (PalPlaced u in plan.P.OrderBy(delegate (PalPlaced q) { return q.X; }).ThenBy(delegate (PalPlaced q) { return q.Z; }))
				PalPdf.Unit(x, labs, M + (box.W - u.Y - u.Dy) * pic, py + u.Z * pic, u.Dy * pic, u.Dz * pic, u.U, u.U.Key);
			PalPdf.Labels(x, labs);
			// The door outline is centred in the box width.
			double dx = M + (box.W - box.DoorW) / 2d * pic;
			double dx1 = dx + box.DoorW * pic;
			double dy = py + box.DoorH * pic;
			x.C.Stroke(.25, .25, .25);
			x.C.Width(1.2);
			x.C.Line(dx, py, dx, dy, true);
			x.C.Line(dx, dy, dx1, dy, true);
			x.C.Line(dx1, dy, dx1, py, true);
			x.Y = py - 10;
			x.Section = x.T("palP_Order");
			PalPdf.Title(x, x.Section);
			// OrderPages counts the first order page here and each continuation below. ContPages
			// counts continuations only.
			x.Info.OrderPages = x.Info.OrderPages + 1;
			string[] head = new string[9] { x.T("palP_ColStep"), x.T("palP_ColRow"), x.T("palP_ColPkg"), x.T("palP_ColKind"), x.T("palP_ColPlace"), x.T("palP_ColFrom"), x.T("palP_ColDims"), x.T("palP_ColKg"), x.T("palP_ColNotes") };
			PalPdf.Row(x, head, true, false);
			int jz = 0;
			string fj;
			List<string> nf;
			string[] c1;
			foreach (PalPlaced r in plan.P.OrderBy(delegate (PalPlaced q) { return q.Step; }))
			{
				// A unit with no kind entry gets an empty kind, so its text is looked up under
				// "palKind_".
				if (!x.J.Kinds.TryGetValue(r.U.Key, out fj))
					fj = "";
				nf = new List<string>();
				if (r.U.Est)
					nf.Add(x.T("palP_Est"));
				if (r.U.Relax)
					nf.Add(PalReport.RelaxNote(x.Lang, x.J.Acc, r.U.Key, x.J.Moment));
				// Cells: the "from" position in metres with two decimals, the dimensions in cm,
				// and the notes joined by " · ".
				c1 = new string[9] { r.Step.ToString(CultureInfo.InvariantCulture), r.WallNo.ToString(CultureInfo.InvariantCulture), r.U.Key, x.T("palKind_" + fj), PalReport.Place(x.Lang, plan, r), x.N(r.X / 1000.0, "0.00"), x.N(r.U.L / 10.0, "0.#") + " × " + x.N(r.U.W / 10.0, "0.#") + " × " + x.N(r.U.H / 10.0, "0.#"), x.N(r.U.Kg, "#,##0"), string.Join(" · ", nf.ToArray()) };
				// Row draws nothing and returns true when the row would cross Bottom. A new page
				// with the header row is then started, and the same row is drawn again with the
				// same shading.
				if (PalPdf.Row(x, c1, false, jz % 2 == 1))
				{
					PalPdf.Head(x, false);
					PalPdf.Title(x, x.F("palP_Cont", x.Section));
					x.Info.OrderPages = x.Info.OrderPages + 1;
					x.Info.ContPages = x.Info.ContPages + 1;
					PalPdf.Row(x, head, true, false);
					PalPdf.Row(x, c1, false, jz % 2 == 1);
				}
				// Info.Steps receives the steps in the order they are printed.
				x.Info.Steps.Add(r.Step);
				jz++;
			}
			// A 6-point gap separates the order table from the next content.
			x.Y -= 6;
		}

		/// <summary>
		/// A table row, wrapped inside its column. <c>true</c> when it would not fit and the
		/// caller should turn the page over.</summary>
		static bool Row(Ctx x, string[] cells, bool head, bool shade)
		{
			// Each cell is wrapped to its column width minus 3 points. Row height is 8 points per
			// line of the tallest cell, plus 3.
			List<List<string>> lines = cells.Select(delegate (string c, int i) { return PdfCanvas.Wrap(c ?? "", PalPdf.Cw[i] - 3, 7, head); }).ToList();
			double h = Math.Max(1, lines.Max(delegate (List<string> l) { return l.Count; })) * 8 + 3;
			// Header rows are always drawn. Only body rows can ask for a new page.
			if (!head && x.Y - h < PalPdf.Bottom)
				return true;
			if (head)
			{
				x.C.Fill(.12, .31, .47);
				x.C.Rect(M, x.Y - h, 786, h, true, false);
			}
			else if (shade)
			{
				x.C.Fill(.94, .95, .97);
				x.C.Rect(M, x.Y - h, 786, h, true, false);
			}
			double bx = M;
			for (int i = 0; i < cells.Length; i++)
			{
				if (head)
					x.C.Fill(1, 1, 1);
				else
					x.C.Fill(0, 0, 0);
				for (int k = 0; k < lines[i].Count; k++)
					x.C.Text(bx + 1.5, x.Y - 1.5 - (k + 1) * 8 + 2, 7, head, lines[i][k]);
				x.C.Stroke(.75, .75, .75);
				x.C.Width(.4);
				// Each cell gets its own grey frame, so the column rectangles add up to the
				// 786-point row.
				x.C.Rect(bx, x.Y - h, PalPdf.Cw[i], h, false, true);
				bx += PalPdf.Cw[i];
			}
			x.Y -= h;
			return false;
		}

		static void SecurePages(Ctx x)
		{
			PalPdf.Head(x, false);
			PalPlan plan = x.Plan;
			PalPdfJob job = x.J;
			PalOutcome o = job.Outcome;
			PalSettings st = job.St;
			x.Section = x.T("palP_Secure");
			PalPdf.Title(x, x.Section);
			foreach (PalSecure s in plan.Secure)
				PalPdf.Para(x, "• " + PalReport.Secure(x.Lang, s), 8, false, 6);
			string why;
			PalOutcome al;
			string al2;
			// The leftover section appears when units are left, or when an alternative candidate
			// has an outcome.
			if (o.Left.Count > 0 || o.Candidate != "" && o.CandidateOutcome != null)
			{
				PalPdf.Section(x, "palP_Left", 22);
				foreach (PalUnit u in o.Left.OrderBy(delegate (PalUnit z) { return z.Ord; }))
				{
					// A unit with no recorded reason is reported under "stack".
					if (!o.Why.TryGetValue(u, out why))
						why = "stack";
					PalPdf.Para(x, "• " + x.F("palResLeft", u.Key, x.N(u.Kg, "#,##0"), x.T("palLeft_" + why)), 8, false, 6);
				}
				if (o.Candidate != "" && o.CandidateOutcome != null)
				{
					al = o.CandidateOutcome;
					// The alternative line gives the candidate, its loaded and input counts, and
					// its largest absolute centre-of-gravity offset over all plans, in cm.
					al2 = x.F("palResAlt", o.Candidate, al.Loaded, al.Input.Count, x.N(al.Plans.Max(delegate (PalPlan q) { return Math.Abs(q.CogOff); }) / 10.0, "0"));
					if (job.Moment == "b")
						al2 = al2 + " " + x.F("palHypCheck", o.Candidate);
					PalPdf.Para(x, al2, 8, false, 6);
				}
			}
			List<string> ql = PalReport.Decisions(x.Lang, job.Acc, job.Apart);
			if (ql.Count > 0)
			{
				PalPdf.Section(x, "palP_Dec", 22);
				foreach (string s in ql)
					PalPdf.Para(x, "• " + s, 8, false, 6);
			}
			// Settings line: centre-of-gravity limits, floor figure, support, start number, starts
			// done and seed. A stop takes precedence over a cap in the suffix.
			string setting = x.F("palP_Set", st.CogLen, st.CogLenMax, x.N(plan.FloorBase > 0 ? plan.FloorBase : plan.FloorLimit, "#,##0"), st.Support, plan.StartNo, plan.StartsDone, plan.Seed.ToString(CultureInfo.InvariantCulture));
			if (plan.Stopped)
				setting = setting + " · " + x.F("palStopped", plan.StartsDone);
			else if (plan.Capped)
				setting = setting + " · " + x.F("palCapped", plan.StartsDone);
			x.Y -= 6;
			PalPdf.Para(x, setting, 7.5, false, 0);
			// 58 points are needed below: a 14-point gap plus the 44-point signature block.
			if (x.Y - 58 < PalPdf.Bottom)
			{
				PalPdf.Head(x, false);
				PalPdf.Title(x, x.F("palP_Cont", x.Section));
			}
			x.Y -= 14;
			// ----------------------------------------------------------------- three signatures
			double sw = 246;
			string[] sig = new string[3] { "palP_Sign1", "palP_Sign2", "palP_Sign3" };
			for (int k = 0; k < 3; k++)
			{
				double sx = M + k * (sw + 24);
				x.C.Fill(0, 0, 0);
				x.C.Text(sx, x.Y - 9, 8, true, x.T(sig[k]));
				x.C.Stroke(0, 0, 0);
				x.C.Width(.6);
				x.C.Line(sx, x.Y - 40, sx + sw, x.Y - 40, false);
			}
			x.Y -= 44;
		}
		// ------------------------------------------------------------------------ the write
		/// <summary>
		/// Writes the plans as one PDF into the list folder's <c>palettes</c>, named for the list,
		/// and records it with its sha256 in the list's journal.<para/>
		/// A journal that cannot be written leaves the PDF in place, under a free name if the
		/// first one already exists; the warnings travel to the caller in the result.</summary>
		public static PalResult Write(string dir, string listPath, string sha, PalPdfJob j)
		{
			// Access is checked before any work, and checked again before the folder is created
			// and the file written.
			PlanAccess.Require("imports");
			EmployeeAccess.Require("data.read");
			EmployeeAccess.Require("data.write");
			PalResult rv = new PalResult();
			string folder = Path.Combine(dir, "palettes");
			string name = Path.GetFileNameWithoutExtension(listPath);
			string file = name + PalPdf.Suffix + PalPdf.Ext;
			try
			{
				// The journal is found from the stem of the " - palettes" workbook name in the
				// same folder.
				string journal = PalJournal.PathFor(folder, PalFiles.Stem(folder, name, " - palettes", ".xlsx"));
				List<PalJournalRow> rows = new List<PalJournalRow>();
				int bad = 0;
				string readFail = "";
				// A journal that cannot be read leaves rows empty. Its message becomes a warning
				// and the write goes on.
				try
				{
					rows = PalJournal.Read(journal, out bad);
				}
				catch (Exception e)
				{
					readFail = L.F("palReadFail", Path.GetFileName(journal), InvoiceImport.Reason(e));
				}
				// OutPath picks the file name using the outputs already journalled. palOut.Why
				// tells why the first name was not used.
				PalOut palOut = PalFiles.OutPath(folder, name, PalPdf.Suffix, PalPdf.Ext, rel => PalJournal.Outs(rows, rel));
				file = Path.GetFileName(palOut.Path);
				PalPdfInfo info;
				byte[] pdf = Make(j, out info);
				PlanAccess.Require("imports");
				EmployeeAccess.Require("data.write");
				Directory.CreateDirectory(folder);
				List<string> fresh = new List<string>();
				string warnJournal = "";
				// The source row is added only when the journal has none for this sha.
				if (!PalJournal.HasSrc(rows, sha))
					fresh.Add(PalJournal.Row(sha, "src", "-", "-", Path.GetFileName(listPath)));
				// The output row records the PDF's own SHA-256, computed on the bytes about to be
				// written.
				fresh.Add(PalJournal.Row(sha, "out", "pdf", Path.GetFileName(palOut.Path), PalFiles.Sha256(pdf)));
				try
				{
					PalFiles.Append(journal, "time\tuser\tsha\tkind\tkey\tfield\tvalue", fresh);
				}
				catch (Exception er)
				{
					warnJournal = L.F("palWriteError", Path.GetFileName(journal), InvoiceImport.Reason(er));
					// When the journal cannot be appended and the chosen file exists, a name is
					// taken without journal data. The callback returns null and the original Why
					// is kept.
					if (File.Exists(palOut.Path))
					{
						PalOut free = PalFiles.OutPath(folder, name, PalPdf.Suffix, PalPdf.Ext, delegate (string l) { return null; });
						free.Why = palOut.Why;
						palOut = free;
						file = Path.GetFileName(palOut.Path);
					}
				}
				// The file is written after the journal attempt, so a failed write leaves a
				// journal row for a missing file.
				PalFiles.Write(palOut.Path, pdf);
				rv.Ok = true;
				rv.OutPath = palOut.Path;
				rv.Out = palOut;
				rv.Bad = bad;
				// The page count is formatted in the interface language, not in the PDF's
				// language.
				string code = L.Codes[L.Cur];
				rv.Done = L.F("palPdfDone", "palettes\\" + Path.GetFileName(palOut.Path), PalText.Num(code, info.Pages));
				string first = Path.GetFileName(palOut.First);
				string path = Path.GetFileName(palOut.Path);
				// Warnings are added in a fixed order: name reason, read failure, bad journal
				// rows, journal write failure.
				if (palOut.Why == "busy")
					rv.Warn.Add(L.F("palBusyFile", first, path));
				if (palOut.Why == "denied")
					rv.Warn.Add(L.F("palDeniedFile", first, path));
				if (palOut.Why == "edited")
					rv.Warn.Add(L.F("palEdited", first, path));
				if (palOut.Why == "unrecorded")
					rv.Warn.Add(L.F("palNotRecorded", first, path));
				if (readFail != "")
					rv.Warn.Add(readFail);
				if (bad > 0)
					rv.Warn.Add(L.F("palCorrBad", bad, Path.GetFileName(journal)));
				if (warnJournal != "")
					rv.Warn.Add(warnJournal);
				rv.Text = PalFlow.Status("", rv, null);
			}
			catch (PalPathLong el)
			{
				rv.Ok = false;
				rv.Text = el.Message;
			}
			catch (PalNoName en)
			{
				rv.Ok = false;
				rv.Text = en.Message;
			}
			catch (Exception ex)
			{
				rv.Ok = false;
				rv.Text = L.F("palWriteError", file, InvoiceImport.Reason(ex));
			}
			return rv;
		}

		/// <summary>
		/// Opens the PDF with the program the system has registered for it; <c>null</c> when it
		/// opened or is not to be opened, else the text to show.</summary>
		public static string Open(string path, bool shot)
		{
			// Nothing is opened when Quiet.On is set or for a shot, and null is returned.
			if (Quiet.On || shot)
				return null;
			try
			{
				// The counter rises before the attempt, so it also counts starts that fail.
				PalFlow.Starts++;
				System.Diagnostics.Process.Start(path);
				return null;
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// A Win32Exception here is reported as no program registered for PDF files.
				return L.F("palNoPdfApp", L.T("docFolder"));
			}
			catch (System.Exception e)
			{
				return e.Message;
			}
		}
		// --------------------------------------------------------------------------- the palette
		// The languages a printout can be written in.
		public static readonly string[] Langs = new string[] { "en", "fr", "es", "de" };

		static readonly double[] Blue = new[] { .55, .71, .87 };

		static readonly double[] Orange = new[] { .98, .73, .45 };

		static readonly double[] Yellow = new[] { 1d, .91, .45 };

		static readonly double[] Red = new[] { .85, .0, .0 };

		// The widths of the order table's columns.
		static readonly double[] Cw = new[] { 30d, 30d, 42d, 76d, 170d, 60d, 92d, 44d, 242d };

		// ============================================================================= context
		/// <summary>
		/// Binds <see cref="T"/>/<see cref="F"/> to one language and carries the running Y and the
		/// output info.
		/// </summary>
		sealed class Ctx
		{
			/// <summary>
			/// The job being printed, the current plan, and the plan count shown in each header.
			/// </summary>
			public PalPdfJob J;
			public PalPlan Plan;
			public int Boxes;
			/// <summary>
			/// Running vertical position in points, moving down the page. Head resets it on each
			/// new page.
			/// </summary>
			public double Y;

			public string T(string k) { return PalText.In(Lang, k); }

			public string F(string k, params object[] a) { return PalText.F(Lang, k, a); }

			public string N(double v, string f) { return PalText.N(Lang, v, f); }
			/// <summary>
			/// One canvas holds the whole document, so pages and their numbers run across all
			/// plans.
			/// </summary>
			public PdfCanvas C = new PdfCanvas();
			public string Lang = "en";
			/// <summary>
			/// Title of the current section, repeated in "continued" titles after a page break.
			/// </summary>
			public string Section = "";
			public PalPdfInfo Info = new PalPdfInfo();
		}

		/// <summary>
		/// A unit's rectangle and its label text, kept so Labels can draw text after every
		/// rectangle and test overlaps.
		/// </summary>
		sealed class Lab { public double X; public double Y; public double W; public double H; public PalUnit U; public string Label; }
	}
}
