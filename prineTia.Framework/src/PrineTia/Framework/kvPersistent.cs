/*
 * Holds model kinds with implicit int numbering: None is 0 and each later member is one more than
 * the one before.
 */
namespace prineTia.Framework
{
    public enum kvPersistent
    {
        None,      // 0
        SysParamsModel,
        ParamSysModel,
        /// <summary>
        /// Worked numbers: ClientModel is 3, QcMaterial 54, SamplePriorityModel 72. Unlike the kv
        /// byte enums, this one has no explicit values, so inserting or reordering a member
        /// renumbers everything after it.
        /// </summary>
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
        FaxReceipent,
        CommonLab,
        /// <summary>
        /// Members from here on keep counting from 50, so new kinds belong only at the end.
        /// </summary>
        PmParamsModel,
        FeeScheduleModel,
        ProductModel,
        GeneModel,
        QcMaterial,
        QcDef,
        QcMap,
        QcWestgard,
        ReferenceLabModel,
        CalculatedModel,
        MicroMediaModel,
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
        SamplePriorityModel,
    }
}
