/*
 * Holds in-memory data for a field and the operations under it. KMLField carries identity, display
 * flags, creator, creation date, a reference-line count, an area and a list of KMLOperation
 * objects. KMLOperation carries a similar set plus an Id, a Type number and a ParentGuid. Both are
 * plain property bags with no validation. Nothing here creates Guids or fills Operations, so Guid
 * stays Guid.Empty and Operations stays null until a caller assigns them.
 */
#region using directives

using System;
using System.Collections.Generic;

using Mivatix.Kml;
using Mivatix.Shp;
using Mivatix.Crs;
using Mivatix.Common;

#endregion

namespace PerceelManager2009.Classes
{
  public class KMLField
  {
    #region Variables

    private Guid guid;
    private string name;
    private bool selected;
    private string path;
    private bool visible;
    private string creator;
    private DateTime creationDate;
    private int refLineCount;
    private float area;
    private List<KMLOperation> operations;

    #endregion

    #region Properties

    public Guid Guid
    {
      get
      {
        return guid;
      }
      set
      {
        guid = value;
      }
    }

    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }

    public bool Selected
    {
      get
      {
        return selected;
      }
      set
      {
        selected = value;
      }
    }

    public string Path
    {
      get
      {
        return path;
      }
      set
      {
        path = value;
      }
    }

    public bool Visible
    {
      get
      {
        return visible;
      }
      set
      {
        visible = value;
      }
    }

    public string Creator
    {
      get
      {
        return creator;
      }
      set
      {
        creator = value;
      }
    }

    public DateTime CreationDate
    {
      get
      {
        return creationDate;
      }
      set
      {
        creationDate = value;
      }
    }

    public int RefLineCount
    {
      get
      {
        return refLineCount;
      }
      set
      {
        refLineCount = value;
      }
    }

    public float Area
    {
      get
      {
        return area;
      }
      set
      {
        area = value;
      }
    }

    /// <summary>
    /// Builds an HTML snippet wrapped in CDATA so the markup survives inside XML: the name in bold,
    /// then the creation date and the creator, each followed by &lt;br&gt;. The date uses the
    /// current culture's default DateTime text, and a null name or creator appears as empty text.
    /// </summary>
    public string Description
    {
      get
      {
        return string.Format("<![CDATA[<b>{0}</b><br>{1}<br>{2}<br>]]>", this.Name, this.CreationDate, this.Creator);
      }
    }

    /// <summary>
    /// The list is handed out and stored by reference, so changes made through the getter alter
    /// this field's own list.
    /// </summary>
    public List<KMLOperation> Operations
    {
      get
      {
        return operations;
      }
      set
      {
        operations = value;
      }
    }

    #endregion

    /// <summary>
    /// A new field starts unselected and visible; every other member keeps its default, including a
    /// null Operations list.
    /// </summary>
    public KMLField()
    {
      Selected = false;
      Visible = true;
    }
  }

  public class KMLOperation
  {
    #region Variables

    private int id;
    private Guid guid;
    private Guid parentGuid;
    private string name;
    private bool selected;
    private string creator;
    private int type;
    private DateTime creationDate;

    private bool visible;
    #endregion

    #region Properties

    public int Id
    {
      get
      {
        return id;
      }
      set
      {
        id = value;
      }
    }

    public Guid Guid
    {
      get
      {
        return guid;
      }
      set
      {
        guid = value;
      }
    }

    public Guid ParentGuid
    {
      get
      {
        return parentGuid;
      }
      set
      {
        parentGuid = value;
      }
    }

    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }

    public bool Selected
    {
      get
      {
        return selected;
      }
      set
      {
        selected = value;
      }
    }

    public string Creator
    {
      get
      {
        return creator;
      }
      set
      {
        creator = value;
      }
    }

    public int Type
    {
      get
      {
        return type;
      }
      set
      {
        type = value;
      }
    }

    public DateTime CreationDate
    {
      get
      {
        return creationDate;
      }
      set
      {
        creationDate = value;
      }
    }

    public bool Visible
    {
      get
      {
        return visible;
      }
      set
      {
        visible = value;
      }
    }

    #endregion

    /// <summary>
    /// Unlike KMLField, a new operation starts with Visible false, since this constructor sets
    /// nothing.
    /// </summary>
    public KMLOperation()
    {
    }
  }
} // End of namespace PerceelManager2009.Classes
