/*
 * Three parallel settings groups (medium, skip, line skip), each with an on flag, an integer
 * minimum and maximum, and a types string.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Models
{
  public class LodConfiguration
  {
		public bool lod_medium_set;
    public int lod_medium_min;
    public int lod_medium_max;
    public string lod_medium_types;
		
		public bool lod_skip_set;
    public int lod_skip_min;
    public int lod_skip_max;
    public string lod_skip_types;

		public bool lod_line_skip_set;
    public int lod_line_skip_min;
    public int lod_line_skip_max;
    public string lod_line_skip_types;
  }
}
