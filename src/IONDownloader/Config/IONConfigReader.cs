/*
 * Reads the setup registers of every module under one manager class, one register per AdvanceAsync
 * call. On the first call a Pending reader loads the module list and moves to the first module
 * that has setup handles. After that, each call reads the register at HandleIndex, adds its name
 * and value to the current module's section, and moves to the next handle through
 * GetNextHandleAsync. When no modules are left, the state becomes Finished and the collected
 * sections are exposed through CompletedConfig.
 */
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;

namespace IONDownloader.Config;

public class IONConfigReader
{
    private const int Pending = 0;
    private const int Active = 1;
    private const int Finished = 2;
    
    #region [ Members ]
    
    /// <summary>
    /// The section for the module being read. It stays null until a module with handles is found,
    /// and is replaced at each module change.
    /// </summary>
    private IONConfigSection? m_currentConfig;

    // m_state = 0 -> Pending
    // m_state = 1 -> Active
    // m_state = 2 -> Finished (no more to read)
    private int m_state;
    /// <summary>
    /// Holds only the sections that received at least one value, in module order.
    /// </summary>
    private readonly List<IONConfigSection> m_completedConfig;

    #endregion

    #region [ Constructors ]

    public IONConfigReader(IONMasterStation masterStation, IONManagerClass manager, string label)
    {
        Label = label;
        Manager = manager;
        MasterStation = masterStation;
        // Handles starts empty, so the first GetNextHandleAsync call finds 0 < -1 false and goes
        // straight to the module scan.
        Handles = new(0);
        Modules = [];
        ModuleIndex = 0;
        HandleIndex = 0;
        m_completedConfig = new();
    }

    #endregion

    #region [ Properties ]

    public string Label { get; }
    public IONManagerClass Manager { get; }
    public IONMasterStation MasterStation { get; }
    private IONUIntArray Handles { get; set; }
    private int HandleIndex { get; set; }
    private IONModuleClass[] Modules { get; set; }
    private int ModuleIndex { get; set; }
    public bool IsActive => m_state == Active;
    public bool IsPending => m_state == Pending;

    public IEnumerable<IONConfigSection> CompletedConfig
    {
        get
        {
            // Callers see nothing until the reader finishes, so a partly read module section is
            // never exposed.
            return m_state == Finished ? m_completedConfig : [];
        }
    }
    #endregion

    #region [ Methods ]

    public async Task AdvanceAsync()
    {
        if (m_state == Finished)
        {
            return;
        }

        if (m_state == Pending)
        {
            Modules = await Manager.GetModuleClassesAsync();
            // -1 makes the scan's first increment land on module 0.
            ModuleIndex = -1;
            HandleIndex = 0;

            await GetNextHandleAsync();

            // Finished here means no module had any setup handles.
            if (m_state == Finished)
            {
                await Program.LogAsync($"No setup registers found in manager class {Manager.ClassType}");
                return;
            }

            m_state = Active;
        }

        IONUInt handle = Handles[HandleIndex];

        // A zero handle marks an undefined register. It is skipped, and only the index advances.
        if (handle == 0)
        {
            await Program.LogAsync($"Register {HandleIndex} in module {m_currentConfig?.Name} not defined");
            await GetNextHandleAsync();
            return;
        }

        // Reading the register's native value returns its class type, which picks the register
        // class used below.
        IONProgram program = MasterStation.CreateProgram((ushort)(uint)handle, IONMethod.ReadNative);
        IIONValue value = await MasterStation.ExecuteProgramAsync(program);
        IONClassType registerType = (IONClassType)value.Value;
        IIONClass register;
        IIONNativeType registerValue;

        switch (registerType)
        {
            case IONClassType.BoundedIntRegister:
            {
                register = MasterStation.GetRegisterClass<IONNumericBoundedClass>(handle);

                IONNumeric item = await ((IONNumericVariableClass)register).ReadValueAsync();
                registerValue = item;
                break;
            }

            case IONClassType.StringRegister:
            {
                register = MasterStation.GetRegisterClass<IONEnumeratedClass>(handle);

                IONString item = await ((IONEnumeratedClass)register).ReadValueAsync();
                registerValue = item;
                break;
            }

            case IONClassType.Setup1:
            {
                register = MasterStation.GetRegisterClass<IONStringClass>(handle);

                IONString item = await ((IONStringClass)register).ReadValueAsync();
                registerValue = item;
                break;
            }

            // Register types not handled here are logged and skipped, so they add nothing to the
            // section.
            default:
                await Program.LogAsync($"Unhandled Register Type: {value.Value}");
                await GetNextHandleAsync();
                return;
        }

        IONString registerName = await register.ReadNameAsync();
        m_currentConfig?.AddValue(registerValue, registerName.ToString());

        await GetNextHandleAsync();
    }

    private void Deactivate()
    {
        m_state = Finished;
    }

    private async Task GetNextHandleAsync()
    {

        // Moves within the current module first. With 3 handles the index goes 0 to 1 to 2; at 2,
        // the test 2 < 2 fails and the scan moves to the next module.
        if (HandleIndex < Handles.Length - 1)
        {
            HandleIndex++;
            return;
        }

        bool foundRegisters = false;

        HandleIndex = 0;
        // Modules whose setup handle array is empty are passed over without creating a section.
        while (!foundRegisters && ModuleIndex < Modules.Length - 1)
        {
            ModuleIndex++;

            Handles = await Modules[ModuleIndex].ReadSetupHandlesAsync();

            foundRegisters = Handles.Length > 0;
        }

        // Closes the previous module's section before a new one replaces it. Sections left empty
        // because every handle was zero or unhandled are dropped.
        if (m_currentConfig != null && m_currentConfig.Length > 0)
        {
            m_completedConfig.Add(m_currentConfig);
        }

        if (foundRegisters)
        {
            string moduleName = (string) await Modules[ModuleIndex].ReadNameAsync();

            m_currentConfig = new(moduleName);
            await Program.LogAsync($"Reading {Handles.Length} Registers from Module {moduleName}");
        }

        // Reached only after the last module, and this also covers the case where the last
        // module's section was just stored.
        if (!foundRegisters)
        {
            Deactivate();
        }
    }

    #endregion
}
