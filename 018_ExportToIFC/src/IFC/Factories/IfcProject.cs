/*
 * Builds the project-level entities an IFC export needs, using a dedicated IfcFileFactory. These
 * are the person and organization records, the application, the owner history, a degree-based
 * plane-angle unit, the unit assignment, the 3D representation context and the project instance
 * itself. The constructor runs Init, and the order inside Init matters because later steps read
 * handles stored by earlier ones. The public handle properties are exposed for code that receives
 * this project, such as the buildings CreateBuilding constructs. Save and Dispose forward to the
 * factory.
 */
using System.Text;
using amazon.lib;
using ExportToIFC.Common;
using ExportToIFC.IFC.Buildings;
using ExportToIFC.IFC.TypeDeducing;
using ExportToIFC.IfcEngine;
using IfcEngine;
using vim;
using ralveto.ProjectExtensions.Models;

namespace ExportToIFC.IFC.Factories;

public class IfcProject
    : IDisposable
{
    /// <summary>
    /// The factory must exist before Init, because every entity is created through it.
    /// </summary>
    public IfcProject(string path, IfcContext context)
    {
        _name = context.ProjectTitle;
        _context = context;

        FileFactory = new IfcFileFactory(path, context);

        Init();
    }

    public IfcFileFactory FileFactory { get; }

    /// <summary>
    /// Handle of the IFCPROJECT instance, set last in Init.
    /// </summary>
    public IntPtr Handler { get; private set; }

    public IntPtr OwnerHistory { get; private set; }

    public IntPtr GeometricRepresentationContext { get; private set; }

    /// <summary>
    /// The conversion-based degree unit. It is also appended to the project's Units list as its
    /// angle unit.
    /// </summary>
    public IntPtr DegreesUnit { get; private set; }

    ~IfcProject()
    {
        Dispose(false);
    }
    
    private bool _disposed;
    private readonly IfcContext _context;
    private readonly string _name;
    /// <summary>
    /// Application, dimensional exponents and measure-with-unit handles are kept only so later Init
    /// steps can reference them.
    /// </summary>
    private IntPtr _application;
    private IntPtr _dimensionalExponents;
    private IntPtr _measureWithUnit;

    /// <summary>
    /// The type deducer is chosen from the model's host application id and the ExportHierarchy
    /// setting. A RegularModel gets a RegularIfcBuilding, and any other IModel gets a
    /// PointCloudIfcBuilding. Both receive this project, the deducer, the scale and the context.
    /// </summary>
    public IIfcBuilding CreateBuilding(IModel model, double scale)
    {
        var bimObjectTypeDeducer = TypeDeducerFactory.GetDeducer(model.GetHostAppId(), _context.IfcExportSettings.ExportHierarchy);
        return model is RegularModel
            ? new RegularIfcBuilding(this, bimObjectTypeDeducer, scale, _context, model)
            : new PointCloudIfcBuilding(this, bimObjectTypeDeducer, scale, _context, model);
    }

    public void Save()
    {
        Log.Write($"Saving model {_name}");
        FileFactory.Save();
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Disposes only the factory, which closes the model. After that, every handle property refers
    /// to a closed model.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
            GC.SuppressFinalize(this);

        if (_disposed)
            return;

        FileFactory.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// OwnerHistory needs _application. DegreesUnit needs _dimensionalExponents and
    /// _measureWithUnit. The project instance reads OwnerHistory, DegreesUnit and
    /// GeometricRepresentationContext. Reordering these calls would pass zero handles into the
    /// attributes that reference them.
    /// </summary>
    private void Init()
    {
        var (organization, personAndOrganization) = CreateOrganization();

        _application = CreateApplication(organization);
        OwnerHistory = CreateOwnerHistory(personAndOrganization);
        _dimensionalExponents = CreateDimensionalExponents();
        _measureWithUnit = CreateMeasureWithUnit();
        DegreesUnit = CreateConversionBasedUnit();
        GeometricRepresentationContext = CreateGeometricRepresentationContext();

        Handler = CreateProjectInstance();
    }

    /// <summary>
    /// Returns the organization, used as the application developer, paired with the
    /// person-and-organization record used as the owning user. Null user fields are written as
    /// empty strings.
    /// </summary>
    private (IntPtr, IntPtr) CreateOrganization()
    {
        var person = FileFactory.CreateInstance("IFCPERSON", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "GivenName", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_context.UserInfo.firstname ?? String.Empty));
            Engine.sdaiPutAttrBN(instance, "FamilyName", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_context.UserInfo.lastname ?? String.Empty));
        });

        var organization = FileFactory.CreateInstance("IFCORGANIZATION", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_context.UserInfo.company ?? String.Empty));
            Engine.sdaiPutAttrBN(instance, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_context.UserInfo.department ?? String.Empty));
        });

        var personAndOrganization = FileFactory.CreateInstance("IFCPERSONANDORGANIZATION", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "ThePerson", Engine.sdaiINSTANCE, person);
            Engine.sdaiPutAttrBN(instance, "TheOrganization", Engine.sdaiINSTANCE, organization);
        });
            
        return new(organization, personAndOrganization);
    }

    private IntPtr CreateApplication(IntPtr organization)
    {
        return FileFactory.CreateInstance("IFCAPPLICATION", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "ApplicationDeveloper", Engine.sdaiINSTANCE, organization);
            Engine.sdaiPutAttrBN(instance, "Version", Engine.sdaiSTRING, ralveto.Utils.ProductVerWeb);
            Engine.sdaiPutAttrBN(instance, "ApplicationFullName", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Evvirel Application"));
            Engine.sdaiPutAttrBN(instance, "ApplicationIdentifier", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("ExportToIFC.exe"));
        });
    }

    /// <summary>
    /// CreationDate takes the engine timestamp as an integer, and ChangeAction is fixed to ADDED.
    /// </summary>
    private IntPtr CreateOwnerHistory(IntPtr personAndOrganization)
    {
        return FileFactory.CreateInstance("IFCOWNERHISTORY", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "OwningUser", Engine.sdaiINSTANCE, personAndOrganization);
            Engine.sdaiPutAttrBN(instance, "OwningApplication", Engine.sdaiINSTANCE, _application);
            Engine.sdaiPutAttrBN(instance, "ChangeAction", Engine.sdaiENUM, "ADDED");
            var timestamp = FileFactory.GetTimestamp();
            Engine.sdaiPutAttrBN(instance, "CreationDate", Engine.sdaiINTEGER, ref timestamp);
        });
    }

    /// <summary>
    /// The world coordinate system is an axis placement with only Location set, from a default
    /// Vector3d.
    /// </summary>
    private IntPtr CreateGeometricRepresentationContext()
    {
        var axis = FileFactory.CreateInstance("IFCAXIS2PLACEMENT3D", instance =>
        {
            var point = FileFactory.CreateCartesianPointInstance(new Vector3d());
            Engine.sdaiPutAttrBN(instance, "Location", Engine.sdaiINSTANCE, point);
        });

        // The braces below form only a scope block around the attribute writes.
        var representation = FileFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONCONTEXT");
        {
            Engine.sdaiPutAttrBN(representation, "ContextType", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Model"));
            // The dimension is a long variable because the integer attribute is passed by
            // reference.
            var dimension = 3L;
            Engine.sdaiPutAttrBN(representation, "CoordinateSpaceDimension", Engine.sdaiINTEGER, ref dimension);
            var precision = 1e-5;
            Engine.sdaiPutAttrBN(representation, "Precision", Engine.sdaiREAL, ref precision);
            Engine.sdaiPutAttrBN(representation, "WorldCoordinateSystem", Engine.sdaiINSTANCE, axis);
        }

        // TrueNorth points along +Y.
        var direction = FileFactory.CreateDirectionInstance(new Vector3d(0, 1, 0));
        Engine.sdaiPutAttrBN(representation, "TrueNorth", Engine.sdaiINSTANCE, direction);

        return representation;
    }

    /// <summary>
    /// The unit assignment is built before the project instance, outside its init delegate. The
    /// geometric context is then appended as the project's only representation context.
    /// </summary>
    private IntPtr CreateProjectInstance()
    {
        var unitAssignment = CreateUnitAssignmentInstance();

        return FileFactory.CreateInstance("IFCPROJECT", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
            Engine.sdaiPutAttrBN(instance, "OwnerHistory", Engine.sdaiINSTANCE, OwnerHistory);
            Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_name));
            Engine.sdaiPutAttrBN(instance, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_name));
            Engine.sdaiPutAttrBN(instance, "UnitsInContext", Engine.sdaiINSTANCE, unitAssignment);

            var representationContext =
                Engine.sdaiCreateAggrBN(instance, "RepresentationContexts");

            var value = GeometricRepresentationContext.ToInt64();
            Engine.sdaiAppend(representationContext, Engine.sdaiINSTANCE, value);
        });
    }

    /// <summary>
    /// Throws if the engine cannot create the Units aggregate. The angle slot reuses DegreesUnit,
    /// so this must run after CreateConversionBasedUnit; Init meets this by creating the project
    /// last.
    /// </summary>
    private IntPtr CreateUnitAssignmentInstance()
    {
        return FileFactory.CreateInstance("IFCUNITASSIGNMENT", instance =>
        {
            var units = Engine.sdaiCreateAggrBN(instance, "Units");
            if (units == IntPtr.Zero)
            {
                throw new Exception("Can't create units.");
            }

            // length SI units
            var ifcLengthUnit = CreateSIUnitInstance("LENGTHUNIT", String.Empty, "METRE", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcLengthUnit);

            // area SI units
            var ifcAreaUnit = CreateSIUnitInstance("AREAUNIT", String.Empty, "SQUARE_METRE", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcAreaUnit);

            // volume SI units
            var ifcVolumeUnit = CreateSIUnitInstance("VOLUMEUNIT", String.Empty, "CUBIC_METRE", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcVolumeUnit);

            // angle SI units
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, DegreesUnit);

            // solid angle SI units
            var ifcSolidAngleUnit = CreateSIUnitInstance("SOLIDANGLEUNIT", String.Empty, "STERADIAN", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcSolidAngleUnit);

            // mass SI units
            var ifcMassUnit = CreateSIUnitInstance("MASSUNIT", String.Empty, "GRAM", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcMassUnit);

            // time SI units
            var ifcTimeUnit = CreateSIUnitInstance("TIMEUNIT", String.Empty, "SECOND", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcTimeUnit);

            // temperature SI units
            var ifcTemperatureunit = CreateSIUnitInstance("THERMODYNAMICTEMPERATUREUNIT", String.Empty,
                "DEGREE_CELSIUS", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcTemperatureunit);

            // luminous intensity SI units
            var ifcLuminousIntensityUnit = CreateSIUnitInstance("LUMINOUSINTENSITYUNIT", String.Empty, "LUMEN", 0);
            Engine.sdaiAppend(units, Engine.sdaiINSTANCE, ifcLuminousIntensityUnit);
        });
    }

    /// <summary>
    /// All seven exponents are zero, with one variable passed by reference each time. The result
    /// marks a dimensionless quantity, which a plane angle is.
    /// </summary>
    private IntPtr CreateDimensionalExponents()
    {
        return FileFactory.CreateInstance("IFCDIMENSIONALEXPONENTS", instance =>
        {
            long value = 0;
            Engine.sdaiPutAttrBN(instance, "LengthExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "MassExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "TimeExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "ElectricCurrentExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "ThermodynamicTemperatureExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "AmountOfSubstanceExponent", Engine.sdaiINTEGER, ref value);
            Engine.sdaiPutAttrBN(instance, "LuminousIntensityExponent", Engine.sdaiINTEGER, ref value);
        });
    }

    private IntPtr CreateMeasureWithUnit()
    {
        return FileFactory.CreateInstance("IFCMEASUREWITHUNIT", instance =>
        {
            // equivalent to PI/180
            double value = 0.01745;
            // The number is wrapped in an ADB typed IFCPLANEANGLEMEASURE so that ValueComponent
            // records which measure type it holds. With RADIAN as the unit component, 90 degrees
            // converts to 90 × 0.01745 = 1.5705 radians.
            var valueADB = Engine.sdaiCreateADB(Engine.sdaiREAL, ref value);
            Engine.sdaiPutADBTypePath(valueADB, 1, "IFCPLANEANGLEMEASURE");

            // add a value component
            Engine.sdaiPutAttrBN(instance, "ValueComponent", Engine.sdaiADB, valueADB);

            // assigning radian SI unit
            var ifcseUnit = CreateSIUnitInstance("PLANEANGLEUNIT", String.Empty, "RADIAN", 0);

            // add a unit component
            Engine.sdaiPutAttrBN(instance, "UnitComponent", Engine.sdaiINSTANCE, ifcseUnit);
        });
    }

    /// <summary>
    /// Reads _dimensionalExponents and _measureWithUnit, which are still zero unless their Init
    /// steps have run first.
    /// </summary>
    private IntPtr CreateConversionBasedUnit()
    {
        return FileFactory.CreateInstance("IFCCONVERSIONBASEDUNIT", instance =>
        {
            Engine.sdaiPutAttrBN(instance, "Dimensions", Engine.sdaiINSTANCE, _dimensionalExponents);
            Engine.sdaiPutAttrBN(instance, "UnitType", Engine.sdaiENUM, "PLANEANGLEUNIT");
            Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("DEGREE"));
            Engine.sdaiPutAttrBN(instance, "ConversionFactor", Engine.sdaiINSTANCE, _measureWithUnit);
        });
    }

    /// <summary>
    /// Prefix is written only for a non-empty string, so every call here leaves it unset.
    /// Dimensions is stored as the given integer, and every caller here passes 0.
    /// </summary>
    private IntPtr CreateSIUnitInstance(string strUnitType, string strPrefix, string strName, long ifcDimensions)
    {
        var instance = FileFactory.CreateInstance("IFCSIUNIT");

        Engine.sdaiPutAttrBN(instance, "UnitType", Engine.sdaiENUM, strUnitType);

        if (String.IsNullOrEmpty(strPrefix) == false)
        {
            Engine.sdaiPutAttrBN(instance, "Prefix", Engine.sdaiENUM, strPrefix);
        }

        Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiENUM, strName);
        Engine.sdaiPutAttrBN(instance, "Dimensions", Engine.sdaiINTEGER, ref ifcDimensions);

        return instance;
    }
}
