/*
 * Names persisted model kinds, from system parameters and clients through tests, printers,
 * billing, QC and microbiology to status lines.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Int-backed, unlike the byte-backed kv enums, though its 73 members, 0 to 72, would still fit
    /// in one byte; a byte cast stays lossless only while the highest value is under 256.
    /// </summary>
    public enum kvPersistent
    {
        None,
        SysParamsModel,
        ParamSysModel,
        ClientModel,
        TestModel,
        TestGroupModel,
        PanelModel,
        PhysicianModel,
        DeviceModel,
        InstrumentModel,
        ReportPrinterModel,
        LabelPrinterModel,
        FaxPrinterModel,
        UserModel,
        PrintOrderModel,
        ContainerModel,
        WorkstationModel,
        HostModel,
        EmailServerModel,
        EmailModel,
        VisitTypeModel,
        UserStationModel,
        SpecimenValidityModel,
        ResultFlagModel,
        ReflexModel,
        RaceSpeciesModel,
        DrugOrderModel,
        DrugFamilyModel,
        PainManagementModel,
        MedicationModel,
        LabelScriptModel,
        InterpCommentModel,
        BillingTypeModel,
        DefaultsModel,
        FacilityModel,
        GroupModel,
        SalesRepModel,
        InsuranceCompanyModel,
        IcdModel,
        LocationModel,
        PortalClientModel,
        PortalClientsModel,
        PortalCustomerModel,
        RelationshipModel,
        SampleTypeModel,
        MenuModel,
        ResultsModel,
        OETestModel,
        /// <summary>
        /// FaxReceipent is spelled as written and has value 48; string lookups must use this exact
        /// spelling.
        /// </summary>
        FaxReceipent,
        /// <summary>
        /// The spaces before the commas on this line and the next are ignored by the compiler and
        /// change no values.
        /// </summary>
        CommonLab ,
        PmParamsModel ,
        FeeScheduleModel,
        ProductModel,
        GeneModel,
        /// <summary>
        /// The Qc members, 54 to 57, lack the Model suffix that most members carry.
        /// </summary>
        QcMaterial,
        QcDef,
        QcMap,
        QcWestgard,
        ReferenceLabModel,
        CalculatedModel,
        MicroMediaModel,
        /// <summary>
        /// The Micro block runs from MicroMediaModel at 60 to MicroWorkstationModel at 69.
        /// </summary>
        MicroSourceModel,
        MicroAntibioticModel,
        MicroOrganismModel,
        MicroOrgClassModel,
        MicroSmearModel,
        MicroMicCodeModel,
        MicroMicSenseModel,
        MicroTestsModel,
        MicroWorkstationModel,
        StatusLineModel,
        EthnicityModel,
        /// <summary>
        /// SamplePriorityModel is last at 72; adding members after it leaves all existing values
        /// unchanged.
        /// </summary>
        SamplePriorityModel
    }
}
